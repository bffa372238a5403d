/*
 * Builds a frozen 180x180 WPF image that previews a project material. Create first tries a wall
 * drawing: two 120x120 tiles, each skewed by a matrix, filled with the material colour, overlaid
 * with its background and foreground line patterns inside a clip, then outlined. If that drawing
 * throws an argument, operation, overflow or format exception, Create draws a shaded sphere
 * instead.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Talnozo.Core;
using Talnozo.Compatibility;

namespace Talnozo.UI;

public static class MaterialPreview
{
        public static DrawingImage Create(ProjectMaterial material)
        {
            try { return CreateWall(material); }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or OverflowException or FormatException)
            {
                // The colour is parsed again here, so if this parse throws, the exception leaves
                // Create.
                Color baseColor=(Color)ColorConverter.ConvertFromString(material.Color);
                var group=new DrawingGroup();
                using(var dc=group.Open())
                {
                    dc.DrawRectangle(Brushes.Transparent,null,new Rect(0,0,180,180));
                    // The outer gradient stop halves each channel, so an R of 200 becomes 100.
                    var brush=new RadialGradientBrush(baseColor,Color.FromRgb((byte)(baseColor.R*.5),(byte)(baseColor.G*.5),(byte)(baseColor.B*.5)));
                    brush.GradientOrigin=new Point(.3,.25); dc.DrawEllipse(brush,null,new Point(90,90),65,65);
                }
                group.Freeze(); var img=new DrawingImage(group); img.Freeze(); return img;
            }
        }
        static DrawingImage CreateWall(ProjectMaterial material)
        {
            var group=new DrawingGroup();
            using(var dc=group.Open())
            {
                dc.DrawRectangle(Brushes.Transparent,null,new Rect(0,0,180,180));
                var color=(Color)ColorConverter.ConvertFromString(material.Color);
                // Transparency is a percentage, so 25 gives an opacity of 0.75 for both faces.
                dc.PushOpacity(1-material.Transparency/100.0);
                // The left face is 120 × .65/1.2 = 65 wide, so it spans x 22 to 87, where the
                // right face starts. The two faces slope in opposite directions.
                Face(dc,material,color,new Matrix(.65/1.2,.2/1.2,0,.875,22,27));
                Face(dc,material,color,new Matrix(.7/1.2,-.2/1.2,0,.875,87,47));
                dc.Pop();
            }
            group.Freeze(); var img=new DrawingImage(group); img.Freeze(); return img;
        }
        static void Face(DrawingContext dc,ProjectMaterial material,Color color,Matrix transform)
        {
            dc.PushTransform(new MatrixTransform(transform));
            dc.PushClip(new RectangleGeometry(new Rect(0,0,120,120)));
            dc.DrawRectangle(new SolidColorBrush(color),null,new Rect(0,0,120,120));
            Pattern(dc,material.Background); Pattern(dc,material.Foreground);
            // This pops only the clip, so the outline is drawn unclipped but still in face
            // coordinates. The next Pop removes the transform.
            dc.Pop();
            var edge=new Pen(new SolidColorBrush(Color.FromArgb(85,100,110,120)),.8);
            dc.DrawRectangle(null,edge,new Rect(0,0,120,120)); dc.Pop();
        }
        static void Pattern(DrawingContext dc,MaterialPattern? pattern)
        {
            if(pattern==null) return;
            var line=new SolidColorBrush((Color)ColorConverter.ConvertFromString(pattern.Color));
            if(pattern.Solid){dc.DrawRectangle(line,null,new Rect(0,0,120,120));return;}
            var scale = pattern.Model ? 40.0 : 1200.0;
            // One budget covers every grid, so at most 512 lines are drawn per pattern.
            int budget=512;
            foreach(var grid in pattern.Grids.Take(16))
            {
                if(budget<=0)return;
                if(!RuntimeCompat.IsFinite(grid.Angle)||!RuntimeCompat.IsFinite(grid.U)||!RuntimeCompat.IsFinite(grid.V)||!RuntimeCompat.IsFinite(grid.Shift))continue;
                // A spacing below 2, including 0, is raised to 2.
                var spacing=Math.Abs(grid.Offset*scale);
                if(!RuntimeCompat.IsFinite(spacing)||spacing<2)spacing=2;
                var pen=new Pen(line,.65);
                // WPF dash lengths are multiples of the pen thickness, hence the division by .65.
                if(grid.Segments.Count>0)pen.DashStyle=new DashStyle(grid.Segments.Take(32).Select(v=>Math.Max(.35,Math.Abs(v*scale))/.65),0);
                double origin=grid.V*scale%spacing;
                dc.PushTransform(new RotateTransform(grid.Angle*180/Math.PI,60,60));
                // A spacing of 40 gives ceil(4.5) = 5, so lines i = -5 to 5. A spacing of 2 is
                // capped at 90.
                int count=Math.Min(90,(int)Math.Ceiling(180/spacing));
                for(int i=-count;i<=count&&budget-->0;i++)
                {
                    var y=origin+i*spacing;
                    // Shift moves the dash phase line by line, which staggers the dashes.
                    var phase=grid.U*scale+i*grid.Shift*scale;
                    var localPen=pen;
                    if(grid.Segments.Count>0)
                    {
                        localPen=pen.Clone();localPen.DashStyle=new DashStyle(pen.DashStyle.Dashes,-phase/.65);
                    }
                    // The lines reach well past the tile so that, after rotation about (60,60),
                    // they still cross all of it.
                    dc.DrawLine(localPen,new Point(-240,y),new Point(360,y));
                }
                dc.Pop();
            }
        }
}
