/*
 * Builds the wall, ceiling and floor marks drawn around a span in one view, as closed polygons or
 * two-point lines. Local coordinates (x0..x1 across, yFront..yBack in depth, z0..z1 in height) are
 * mapped through the placement's origin and axis signs. The view kind, wall preset and ceiling and
 * floor flags pick which outlines are added. Marks whose keys the placement lists as hidden are
 * dropped before returning.
 */
using System; using System.Collections.Generic; using Zennevio.Core; using Text.Resources;
namespace Zennevio.Geometry2 {
 public static class WallGeometry {
  public static List<ViewMark> Build(string keyPrefix, ViewPlacement v, double x0,double x1,double yFront,double yBack, double z0,double z1, double wallThickness, WallPreset wall, bool hasCeiling=true, bool hasFloor=true, bool onlyFaceAndPlan=false, bool showPlan=true) {
   var res = new List<ViewMark>(); if (wall==WallPreset.None) return res;
   var ax = ViewAxes.Of(v.Kind); var (dx,dy) = ViewAxes.SignOf(v.Kind);
   // Thickness never drops below 40, so a wallThickness of 15 draws 40 thick.
   double th = Math.Max(40,wallThickness);
   bool leftWall = wall==WallPreset.Standard||wall==WallPreset.Left, rightWall = wall==WallPreset.Standard||wall==WallPreset.Right;
   // Without a floor, walls reach down to z0 - 60 instead of 0; z0 = 100 gives 40.
   double fy=0, gy = hasFloor?fy:z0-60;
   // Multiplies by the axis signs and adds the placement origin.
   P2 P(double a,double b) => new(v.OriginX+dx*a, v.OriginY+dy*b);
   // Repeating the first point at the end closes each polygon.
   void Poly(string key,params (double,double)[] pts){ var pp=new P2[pts.Length+1]; for(int i=0;i<pts.Length;i++) pp[i]=P(pts[i].Item1,pts[i].Item2); pp[pts.Length]=pp[0]; res.Add(new ViewMark(keyPrefix+key,MarkKind.Wall,pp)); }
   if (v.Kind==ViewKind.Top && showPlan) {
    // Both walls form one outline wrapping left, back and right; with one wall, the back strip
    // runs 40 past the open side.
    if (leftWall&&rightWall) Poly(TextResources.GetText74(), (x0-th,yFront),(x0,yFront),(x0,yBack),(x1,yBack),(x1,yFront),(x1+th,yFront),(x1+th,yBack+th),(x0-th,yBack+th));
    else if (leftWall) Poly(TextResources.GetText75(), (x0-th,yFront),(x0,yFront),(x0,yBack),(x1+40,yBack),(x1+40,yBack+th),(x0-th,yBack+th));
    else if (rightWall) Poly(TextResources.GetText76(), (x1,yFront),(x1+th,yFront),(x1+th,yBack+th),(x0-40,yBack+th),(x0-40,yBack),(x1,yBack));
    else Poly(TextResources.GetText77(), (x0-40,yBack),(x1+40,yBack),(x1+40,yBack+th),(x0-40,yBack+th));
   } else if (v.Kind==ViewKind.Side && !onlyFaceAndPlan) {
    // Depth is the first coordinate and height the second; the ceiling overhangs the front by 40,
    // and without a ceiling the back wall rises 120 above z1.
    if (hasCeiling) { Poly(TextResources.GetText78(), (yFront-40,z1),(yBack,z1),(yBack,gy),(yBack+th,gy),(yBack+th,z1+th),(yFront-40,z1+th)); }
    else { Poly(TextResources.GetText77(), (yBack,gy),(yBack+th,gy),(yBack+th,z1+120),(yBack,z1+120)); }
    if (hasFloor) { res.Add(new ViewMark(keyPrefix+TextResources.GetText79(), MarkKind.Wall, new[]{P(yFront-80,fy),P(yBack+th,fy)})); }
   } else if (v.Kind==ViewKind.Front) {
    if (hasCeiling) {
     if (leftWall&&rightWall) Poly(TextResources.GetText80(), (x0-th,gy),(x0,gy),(x0,z1),(x1,z1),(x1,gy),(x1+th,gy),(x1+th,z1+th),(x0-th,z1+th));
     else if (leftWall) Poly(TextResources.GetText80(), (x0-th,gy),(x0,gy),(x0,z1),(x1+40,z1),(x1+40,z1+th),(x0-th,z1+th));
     else if (rightWall) Poly(TextResources.GetText80(), (x1,gy),(x1+th,gy),(x1+th,z1+th),(x0-40,z1+th),(x0-40,z1),(x1,z1));
     else Poly(TextResources.GetText81(), (x0-40,z1),(x1+40,z1),(x1+40,z1+th),(x0-40,z1+th));
    } else {
     // Without a ceiling, each side wall stands alone and rises 120 above z1.
     if (leftWall) Poly(TextResources.GetText82(), (x0-th,gy),(x0,gy),(x0,z1+120),(x0-th,z1+120));
     if (rightWall) Poly(TextResources.GetText83(), (x1,gy),(x1+th,gy),(x1+th,z1+120),(x1,z1+120));
    }
    // The floor line reaches 60 past a drawn wall, or 120 past an open side.
    if (hasFloor) { res.Add(new ViewMark(keyPrefix+TextResources.GetText79(), MarkKind.Wall, new[]{P(leftWall? x0-th-60: x0-120,fy),P(rightWall? x1+th+60: x1+120,fy)})); }
   }
   // Runs last, so hidden keys must match the full prefixed key.
   if (v.HiddenMarks is {Count:>0}) { res.RemoveAll(m=>v.HiddenMarks.Contains(m.Key)); }
   return res;
  }
 }
}
