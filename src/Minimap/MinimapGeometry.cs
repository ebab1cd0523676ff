/*
 * Finds the square around a circular minimap in a frame and turns catalog points into markers on
 * it. Crop scales a circle given for a 1440-pixel-high frame by height/1440, so a 1080-high frame
 * gives x 32, y 53 and size 262. It returns null for radii outside 60 to 300, for sides under 100
 * pixels and for rectangles leaving the frame. Locate checks each distinct candidate crop, the
 * preferred one first, and returns the first whose 350-pixel grayscale copy shows the rim.
 */
using OpenCvSharp;
namespace BrineVel.App.Minimap; internal sealed record MinimapGeometry(double CenterX=218,double CenterY=246,double Radius=175){ internal Rect? Crop(int width,int height)=>Crop(width,height,new MapHudScale(height/1440d,height/1440d)); private Rect? Crop(int width,int height,MapHudScale scale){ if(!double.IsFinite(CenterX+CenterY+Radius)||Radius<60||Radius>300)return null; var rect=new Rect((int)Math.Round((CenterX-Radius)*scale.X),(int)Math.Round((CenterY-Radius)*scale.Y),(int)Math.Round(2*Radius*scale.X),(int)Math.Round(2*Radius*scale.Y)); return rect.X<0||rect.Y<0||rect.Width<100||rect.Height<100||rect.Right>width||rect.Bottom>height?null:rect; } internal Rect? Locate(Mat frame,Rect? preferred=null)=>MapHudScale.Candidates(frame.Width,frame.Height).Select(s=>Crop(frame.Width,frame.Height,s)).Where(r=>r.HasValue).Select(r=>r!.Value).Distinct().ToArray().OrderBy(r=>r==preferred?0:1).FirstOrDefault(rect=>{using var crop=new Mat(frame,rect);using var gray=MinimapTracker.Gray(crop);using var small=new Mat();Cv2.Resize(gray,small,new Size(350,350));return MinimapTracker.RimVisible(small);}) is { Width:>0 } located?located:null; }
/// <summary>
/// Count is how many points share the 15-pixel cell, and Approximate is whether any of them has a
/// reference coordinate status.
/// </summary>
internal sealed record Marker(double X,double Y,string Category,bool Approximate,int Count);
/// <summary>
/// A null pose yields no markers. Points must pass Inside with 151 and lie at least 22 pixels from
/// (175,175), and at most 65 cells are kept, each placed at its first point.
/// </summary>
internal static class Projection { internal static Marker[] Project(MapCatalogPoint[] points,double[]? pose){ if(pose is null)return Array.Empty<Marker>(); return points.Where(p=>p.X is { } x && p.Y is { } y && double.IsFinite(x) && double.IsFinite(y)).Select(p=>(p,s:MinimapTracker.Transform(pose,new Point2f((float)p.X!,(float)p.Y!)))).Where(p=>MinimapTracker.Inside(p.s,151)&&MinimapTracker.Distance(p.s,new Point2f(175,175))>=22).GroupBy(p=>((int)(p.s.X/15),(int)(p.s.Y/15))).Take(65).Select(g=>new Marker(g.First().s.X,g.First().s.Y,g.First().p.Category,g.Any(p=>p.p.CoordinateStatus is "screenshot_reference" or "source_map_reference"),g.Count())).ToArray(); } }
