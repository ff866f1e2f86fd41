using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace ValneZa.AppFunctions
{
    /// <summary>The shadow that other elements cast on glass faces for a sun direction, by casting rays towards the sun from points spread over each face.</summary>
    public static class Hdl_ShadowComputations
    {
        /// <summary>
        /// 50 × 50 = 2500 sample cells over the face's UV bounding box; only the cells whose centre
        /// lies inside the face are cast.
        /// </summary>
        private const int samplesPerSide = 50;

        public enum Shadow_Configuration
        {
            NoShadow,
            PartialShadow,
            FullShadow,
            FaceNotSunlit
        }

        public enum Computation_status
        {
            Success,
            Failed
        }

        /// <summary>The result for one glass face: the face, the face of another element that casts most of its shadow (or null), and the shaded fraction of its area.</summary>
        public class ShadowResult
        {
            public Face GlassFace { get; set; }
            public Face ShadowingFace { get; set; }
            public Shadow_Configuration Configuration { get; set; }
            public Computation_status Status { get; set; }
            public double ShadedFraction { get; set; }

            public void Deconstruct(out Face glassFace, out Face shadowingFace, out Shadow_Configuration configuration, out Computation_status status)
            {
                glassFace = GlassFace;
                shadowingFace = ShadowingFace;
                configuration = Configuration;
                status = Status;
            }
        }

        public static List<ShadowResult> ComputeShadow(Document doc, List<Face> glassFaces, List<Solid> glassSolids, List<XYZ> glassNormals,
            XYZ sunDirection, List<ElementId> elementsToAvoid, List<string> log)
        {
            var results = new List<ShadowResult>();
            var towardsSun = sunDirection.Negate().Normalize();
            // When the active view is not a 3D view, every face is returned with Failed status.
            var view = doc.ActiveView as View3D;

            // rays start on the outer glass face and go outwards, so the glazed element's own faces are behind them
            var intersector = view == null ? null : new ReferenceIntersector(new ExclusionFilter(elementsToAvoid), FindReferenceTarget.Face, view) { FindReferencesInRevitLinks = false };

            for (int i = 0; i < glassFaces.Count; i++)
            {
                var result = new ShadowResult { GlassFace = glassFaces[i], Status = Computation_status.Failed };
                // The result is added before it is computed, so results match glassFaces one for
                // one in the same order; glassNormals must line up with glassFaces.
                results.Add(result);
                if (intersector == null)
                {
                    log.Add("The active view is not a 3D view: no shadow computed.");
                    continue;
                }
                // A face turned away from the sun counts as fully shaded and as a success.
                if (glassNormals[i].DotProduct(towardsSun) <= 0)
                {
                    result.Configuration = Shadow_Configuration.FaceNotSunlit;
                    result.ShadedFraction = 1;
                    result.Status = Computation_status.Success;
                    continue;
                }

                var box = glassFaces[i].GetBoundingBox();
                int points = 0, shaded = 0;
                var hits = new Dictionary<Face, int>();
                for (int u = 0; u < samplesPerSide; u++)
                {
                    for (int v = 0; v < samplesPerSide; v++)
                    {
                        // Samples sit at cell centres, for example from 1% to 99% of the box width
                        // in 2% steps.
                        var uv = new UV(box.Min.U + (u + 0.5) / samplesPerSide * (box.Max.U - box.Min.U),
                                        box.Min.V + (v + 0.5) / samplesPerSide * (box.Max.V - box.Min.V));
                        // Boxes of non-rectangular or trimmed faces cover more than the face, so
                        // points outside the face are skipped.
                        if (!glassFaces[i].IsInside(uv)) continue;
                        points++;
                        var hit = intersector.FindNearest(glassFaces[i].Evaluate(uv), towardsSun);
                        // Any hit in the view counts as shade, however far away it is.
                        if (hit == null) continue;
                        shaded++;
                        var reference = hit.GetReference();
                        // A hit whose face can't be resolved still counts as shaded but is not
                        // among the candidates for ShadowingFace.
                        if (doc.GetElement(reference)?.GetGeometryObjectFromReference(reference) is Face face)
                        {
                            hits[face] = hits.TryGetValue(face, out int n) ? n + 1 : 1;
                        }
                    }
                }
                // With no sample inside the face, the result stays Failed with ShadedFraction 0.
                if (points == 0) continue;

                // For example, 600 shaded of 2000 points gives 0.3.
                result.ShadedFraction = (double)shaded / points;
                // Null when nothing was hit. On equal counts, the face hit first wins because the
                // ordering is stable.
                result.ShadowingFace = hits.OrderByDescending(h => h.Value).Select(h => h.Key).FirstOrDefault();
                result.Configuration = shaded == 0 ? Shadow_Configuration.NoShadow
                    : shaded == points ? Shadow_Configuration.FullShadow : Shadow_Configuration.PartialShadow;
                result.Status = Computation_status.Success;
            }
            return results;
        }

        /// <summary>The shaded fraction of the whole glass area (faces weighted by their area); a face that failed counts as unshaded.</summary>
        public static double AnalyzeShadowOnWindow(List<ShadowResult> results)
        {
            double area = results.Sum(r => r.GlassFace.Area);
            // For example, a 2 m² face at 0.5 and a 1 m² face at 1 give (1 + 1) / 3 ≈ 0.667. Faces
            // turned away from the sun count as fully shaded. An empty list gives 0.
            return area > 0 ? results.Sum(r => r.GlassFace.Area * r.ShadedFraction) / area : 0;
        }
    }
}
