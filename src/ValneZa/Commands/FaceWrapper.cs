/*
 * Pairs a Revit face with an action and takes equality and hashing from the face, so wrappers can
 * key sets or dictionaries by face.
 */
using System;
using Autodesk.Revit.DB;

namespace ValneZa.Commands;

public class FaceWrapper
{
    public FaceWrapper(Face f, Action a)
    {
        Face = f;
        Action = a;
    }

    public Face Face { get; }

    public Action Action { get; set; }

    public override bool Equals(object obj)
    {
        var o = obj as FaceWrapper;
        return o != null && Face.Equals(o.Face);
    }

    public override int GetHashCode()
    {
        return Face.GetHashCode();
    }
}
