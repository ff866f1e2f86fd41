using System;
using System.Globalization;

namespace ValneZa.Commands;

public class IdWrapper
{
    public IdWrapper(string s)
    {
        var l = s.Split(new[] { ";" }, StringSplitOptions.None);
        FaceId = l[0];

        if (l.Length > 1) FaceNormal = l[1];

        if (l.Length > 2) FaceArea = l[2];
    }

    public IdWrapper(string id, string normal, string area)
    {
        FaceId = id;
        FaceNormal = normal;
        FaceArea = area;
    }

    public string FaceId { get; }
    public string FaceNormal { get; set; }
    public string FaceArea { get; set; }

    public double GetArea()
    {
        return double.Parse(FaceArea, CultureInfo.InvariantCulture);
    }

    public string GetJoinedString()
    {
        return FaceId + ";" + FaceNormal + ";" + FaceArea;
    }

    public override bool Equals(object obj)
    {
        var id = obj as IdWrapper;
        return id != null && FaceId.Equals(id.FaceId);
    }

    public override int GetHashCode()
    {
        return FaceId.GetHashCode();
    }
}
