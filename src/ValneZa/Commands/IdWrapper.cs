/*
 * Holds a face id with optional normal and area strings, read from or joined into one
 * semicolon-separated string; equality and hashing use only the id.
 */
using System;
using System.Globalization;

namespace ValneZa.Commands;

public class IdWrapper
{
    public IdWrapper(string joinedString)
    {
        // For example, "12;n;3.5" gives id "12", normal "n" and area "3.5"; a missing part leaves
        // that property null.
        var parts = joinedString.Split(new[] { ";" }, StringSplitOptions.None);
        FaceId = parts[0];

        if (parts.Length > 1) FaceNormal = parts[1];

        if (parts.Length > 2) FaceArea = parts[2];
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
        // Parsing uses the invariant culture, so the area must use a dot as its decimal separator.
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
