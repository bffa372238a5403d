/*
 * Draws a small mock-up of the app window for a light or dark theme choice: a sidebar with dots, a
 * title line, a search bar, a label, and a three-by-three grid of cards with caption bars.
 */
using System.Windows;
using System.Windows.Media;
namespace Talnozo.UI;
public sealed class ThemeThumbnail:FrameworkElement{
 /// <summary>
 /// AffectsRender makes a change to Dark redraw the element.
 /// </summary>
 public static readonly DependencyProperty DarkProperty=DependencyProperty.Register("Dark",typeof(bool),typeof(ThemeThumbnail),new FrameworkPropertyMetadata(false,FrameworkPropertyMetadataOptions.AffectsRender));
 public bool Dark{get=>(bool)GetValue(DarkProperty);set=>SetValue(DarkProperty,value);}
 protected override void OnRender(DrawingContext dc){
  static SolidColorBrush Brush(string hex)=>new((Color)ColorConverter.ConvertFromString(hex));
  // All shapes use a fixed 96 by 126 design space, scaled to the element's actual size; the
  // matching Pop ends the scaling.
  base.OnRender(dc);dc.PushTransform(new ScaleTransform(ActualWidth/96,ActualHeight/126));
  dc.DrawRoundedRectangle(Brush(Dark?"#394352":"#FAFAFA"),new Pen(Brush(Dark?"#677286":"#DFE1E5"),0.6),new Rect(0,0,96,126),4,4);
  dc.DrawRectangle(Brush(Dark?"#232C36":"#F1F2F3"),null,new Rect(0,0,12,126));
  // Steps of 11 from 10 while below 52 draw four sidebar dots, at 10, 21, 32 and 43.
  for(int y=10;y<52;y+=11)dc.DrawRoundedRectangle(Brush(Dark?"#8993A4":"#D4D5D9"),null,new Rect(4,y,4,4),1,1);
  dc.DrawRoundedRectangle(Brush(Dark?"#C3C9D3":"#B8BCC2"),null,new Rect(19,10,31,3),1,1);
  dc.DrawRoundedRectangle(Brush(Dark?"#566276":"#ECEDEE"),null,new Rect(19,21,68,7),3,3);
  dc.DrawRoundedRectangle(Brush(Dark?"#566276":"#ECEDEE"),null,new Rect(19,35,23,4),2,2);
  for(int row=0;row<3;row++)for(int column=0;column<3;column++){
   // Cards are 19 by 21 on a 23 by 25 pitch, with a caption bar near the bottom of each.
   dc.DrawRoundedRectangle(Brush(Dark?"#566276":"#ECEDEE"),null,new Rect(19+column*23,47+row*25,19,21),2,2);
   dc.DrawRoundedRectangle(Brush(Dark?"#69768A":"#DDE0E4"),null,new Rect(22+column*23,63+row*25,12,2),0.5,0.5);
  }
  dc.Pop();
 }
}
