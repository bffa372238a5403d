/*
 * Edits one project material in an anchored popup window and saves it when the user leaves the
 * window. The constructor builds the form from a MaterialEditState and wires a debounced preview.
 * It routes deactivation, clicks outside the window, the save button and the window's own close
 * request into SaveAndCloseAsync. That method hands out one shared pending Commit task, which
 * validates the inputs through Draft, skips the save when Unchanged finds no edits, and otherwise
 * awaits the model's save before closing. Escape closes without saving, and the flags closing,
 * closed, picking and entryBlocked gate all of these paths.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Talnozo.ColorPicking;
using Talnozo.Compatibility;
using Talnozo.Core;
using Talnozo.Licensing;

namespace Talnozo.UI;
public sealed class MaterialEditorWindow : AnchoredEditor
{
 /// <summary>
 /// The state the window was opened with; Draft keeps its exact name and category text when they
 /// are unedited, and Unchanged compares every edit against it.
 /// </summary>
 readonly MaterialEditState original;readonly Dictionary<string,TextBox>identityInputs=new();
 readonly TextBox name,category,transparency,shininess,smoothness;readonly CompactColorField color,foregroundColor,backgroundColor;
 readonly List<CompactColorField>colorFields=new();readonly ComboBox foreground,background;readonly CheckBox useAppearance;
 readonly Grid body=new();readonly TextBlock status=new(){FontSize=12,TextWrapping=TextWrapping.Wrap,Margin=new(0,6,0,0)};
 /// <summary>
 /// Debounces the preview: each colour or transparency change restarts the 90 ms interval, so the
 /// image is rebuilt once typing pauses rather than on every keystroke.
 /// </summary>
 readonly Image preview;readonly DispatcherTimer previewTimer=new(){Interval=TimeSpan.FromMilliseconds(90)};
 /// <summary>
 /// closingTask holds the save in progress so repeated triggers share it. closing lets the Closing
 /// handler pass a close through, closed marks the window gone, and picking is set while a colour
 /// field reports active picking. Blocking entry disables the window and collapses any open palette
 /// or dropdown.
 /// </summary>
 Task<bool>? closingTask;bool closing,closed,picking,entryBlocked;internal void SetEntryBlocked(bool blocked)
 {entryBlocked=blocked;IsEnabled=!blocked;if(blocked){foreach(var f in colorFields)f.ClosePalette();foreach(var combo in dropdowns)combo.IsDropDownOpen=false;}}
 public string MaterialKey=>original.Key;public bool ClosingPending=>closingTask is not null;readonly List<ComboBox>dropdowns=new();
 public MaterialEditorWindow(BrowserViewModel model,MaterialEditState original):base(model,430,556)
 {
  this.original=original;Title=model.Text["TalnozoMaterialEditor"];
  // Rows are header, preview with name and category, tab buttons, scrolling content (which takes
  // the remaining height) and status.
  for(var i=0;i<5;i++)body.RowDefinitions.Add(new(){Height=i==3?new(1,GridUnitType.Star):GridLength.Auto});
  var top=new DockPanel{Margin=new(0,0,0,10)};var save=IconButton("Check",model.Text["SaveClose"]);DockPanel.SetDock(save,Dock.Right);top.Children.Add(save);save.Click+=async(_,_)=>await SaveAndCloseAsync();
  var icon=new NavigationIcon{Kind="Materials",Width=20,Height=20,Margin=new(0,0,9,0)};icon.SetResourceReference(Control.ForegroundProperty,"IconMuted");top.Children.Add(icon);
  top.Children.Add(new TextBlock{Text=original.Name,FontWeight=FontWeights.Medium,FontSize=17,TextTrimming=TextTrimming.CharacterEllipsis,VerticalAlignment=VerticalAlignment.Center});
  body.Children.Add(top);
  var previewRow=new Grid{Margin=new(0,0,0,8)};previewRow.ColumnDefinitions.Add(new(){Width=new(82)});previewRow.ColumnDefinitions.Add(new());
  this.preview=new Image{Source=MaterialPreview.Create(original.Preview),Width=72,Height=92,Margin=new(0,0,10,0)};previewRow.Children.Add(this.preview);
  var fields=new StackPanel();Grid.SetColumn(fields,1);previewRow.Children.Add(fields);name=Field(fields,"Name",original.Name);category=Field(fields,"Category",original.Category);
  Grid.SetRow(previewRow,1);body.Children.Add(previewRow);
  var toggle=new StackPanel{Orientation=Orientation.Horizontal,Margin=new(0,0,0,9)};
  var graphicsButton=new Button{Content=model.Text["Graphics"],Padding=new(10,6,10,6),Margin=new(0,0,6,0),Style=(Style)FindResource("Primary")};
  var identityButton=new Button{Content=model.Text["Identity"],Padding=new(10,6,10,6)};
  toggle.Children.Add(graphicsButton);toggle.Children.Add(identityButton);
  Grid.SetRow(toggle,2);body.Children.Add(toggle);
  var graphics=new Grid();graphics.ColumnDefinitions.Add(new());graphics.ColumnDefinitions.Add(new(){Width=new(12)});graphics.ColumnDefinitions.Add(new());
  var leftSide=new StackPanel();var rightSide=new StackPanel();graphics.Children.Add(leftSide);Grid.SetColumn(rightSide,2);graphics.Children.Add(rightSide);
  var scroll=new ScrollViewer{Content=graphics,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled};
  Grid.SetRow(scroll,3);body.Children.Add(scroll);
  color=Color(leftSide,"ColorRGB",original.Color);transparency=Field(leftSide,"Transparency",original.Transparency.ToString(System.Globalization.CultureInfo.InvariantCulture));
  shininess=Field(leftSide,"Shininess",original.Shininess.ToString(System.Globalization.CultureInfo.InvariantCulture));
  smoothness=Field(leftSide,"Smoothness",original.Smoothness.ToString(System.Globalization.CultureInfo.InvariantCulture));
  useAppearance=new CheckBox{Content=model.Text["UseAppearanceColor"],FontSize=12,IsChecked=original.UseAppearance,ToolTip=model.Text["UseAppearanceHint"]};leftSide.Children.Add(useAppearance);
  foreground=Pattern(rightSide,"ForegroundPattern",original.ForegroundId,original.Patterns);foregroundColor=Color(rightSide,"PatternColorRGB",original.ForegroundColor);
  // The background list leaves out patterns flagged IsModel. If a stored id is not among the
  // choices, no item is selected and Draft rejects the form until one is picked.
  background=Pattern(rightSide,"BackgroundPattern",original.BackgroundId,original.Patterns.Where(p=>!p.IsModel));backgroundColor=Color(rightSide,"PatternColorRGB",original.BackgroundColor);
  // One input per identity item, keyed by its Id; items that are not editable become read-only
  // boxes, but Draft still sends their values back.
  var identities=new StackPanel();foreach(var item in original.Identity)identityInputs[item.Id]=Field(identities,item.Label,item.Value,item.Editable);
  // The tabs swap the scroll viewer's content rather than toggling visibility, and restyle the
  // active button as Primary.
  graphicsButton.Click+=(_,_)=>{scroll.Content=graphics;graphicsButton.Style=(Style)FindResource("Primary");identityButton.Style=(Style)FindResource(typeof(Button));};
  identityButton.Click+=(_,_)=>{scroll.Content=identities;identityButton.Style=(Style)FindResource("Primary");graphicsButton.Style=(Style)FindResource(typeof(Button));};
  status.MaxHeight=40;status.SetResourceReference(Control.ForegroundProperty,"Accent");Grid.SetRow(status,4);body.Children.Add(status);Frame.Child=body;
  color.Changed+=QueuePreview;transparency.TextChanged+=(_,_)=>QueuePreview();
  // If the colour text does not parse, the preview is left as it was. A transparency of 150 is
  // clamped to 100, and unparsable text falls back to the original value.
  previewTimer.Tick+=(_,_)=>{previewTimer.Stop();if(ScreenColor.TryParseValue(color.Input.Text,out var picked))this.preview.Source=MaterialPreview.Create(original.Preview with{Color=picked.Hex,Transparency=int.TryParse(transparency.Text,out var value)?RuntimeCompat.Clamp(value,0,100):original.Transparency});};
  // Deferred to Background priority so that focus moving into a palette, dropdown or picker has
  // settled before the checks; only then does losing activation save and close.
  Deactivated+=(_,_)=>Dispatcher.BeginInvoke(async()=>{if(!closed&&!closing&&!picking&&!IsActive&&!colorFields.Any(f=>f.HasOpenPalette)&&!dropdowns.Any(c=>c.IsDropDownOpen))await SaveAndCloseAsync();},System.Windows.Threading.DispatcherPriority.Background);
  // Escape closes without saving: closing is set first so the Closing handler lets it through. It
  // does nothing while a pick, palette or dropdown is open, and does not close while a save is
  // pending.
  PreviewKeyDown+=(_,e)=>{if(e.Key==Key.Escape&&!picking&&!colorFields.Any(f=>f.HasOpenPalette)&&!dropdowns.Any(c=>c.IsDropDownOpen)){e.Handled=true;if(closingTask is null){closing=true;Close();}}};
  // Any other close request is cancelled and turned into a save, which calls Close again with
  // closing set once it succeeds.
  Closing+=(_,e)=>{if(!closing){ e.Cancel=true;_=SaveAndCloseAsync();}};Closed+=(_,_)=>{closed=true;previewTimer.Stop();foreach(var f in colorFields)f.ClosePalette();};
 }
 void Label(Panel panel,string key){var label=new TextBlock{Text=Model.Text[key],FontSize=12,Margin=new(0,0,0,3),TextTrimming=TextTrimming.CharacterEllipsis,ToolTip=Model.Text[key]};label.SetResourceReference(Control.ForegroundProperty,"Muted");panel.Children.Add(label);}
 TextBox Field(Panel panel,string key,string value,bool editable=true){Label(panel,key);var input=new TextBox{Text=value,IsReadOnly=!editable,FontSize=14,Padding=new(8,6,8,6),Margin=new(0,0,0,8),ToolTip=Model.Text[key]};panel.Children.Add(input);return input;}
 /// <summary>
 /// Opening a palette closes every other one, so at most one is open. When picking ends, the
 /// deferred check saves and closes if the window did not become active again.
 /// </summary>
 CompactColorField Color(Panel panel,string key,string value){Label(panel,key);var field=new CompactColorField(Model,value);colorFields.Add(field);field.Opening=selected=>{foreach(var item in colorFields)if(!ReferenceEquals(item,selected))item.ClosePalette();};field.PickingChanged+=active=>{picking=active;if(!active)Dispatcher.BeginInvoke(async()=>{if(!IsActive&&!closed)await SaveAndCloseAsync();},System.Windows.Threading.DispatcherPriority.Background);};field.PaletteClosed+=CheckOutside;field.OutsideEditorClicked+=()=>SaveAndCloseAsync();panel.Children.Add(field);return field;}
 /// <summary>
 /// Each item carries its pattern id in Tag, which Draft reads back as a long.
 /// </summary>
 ComboBox Pattern(Panel panel,string key,long selected,IEnumerable<MaterialPatternChoice>patterns)
 {Label(panel,key);var combo=new ComboBox{Margin=new(0,0,0,8),FontSize=13,ToolTip=Model.Text[key]};foreach(var pattern in patterns){var item=new ComboBoxItem{Content=pattern.Name,Tag=pattern.Id};combo.Items.Add(item);if(pattern.Id==selected)combo.SelectedItem=item;}
  combo.ClipToBounds=true;
  combo.DropDownClosed+=(_,_)=>CheckOutside();
  // Registered with handledEventsToo so clicks are seen while the dropdown holds mouse capture.
  // The cursor position is mapped into window coordinates; a click inside the window's bounds is
  // ignored, and any click beyond them closes the list and saves.
  combo.AddHandler(System.Windows.Input.Mouse.PreviewMouseDownOutsideCapturedElementEvent,new System.Windows.Input.MouseButtonEventHandler((_,_)=>{
   if(!Talnozo.ColorPicking.Native.GetCursorPos(out var cursor))return;
   var pt=PointFromScreen(new Point(cursor.X,cursor.Y));
   if(pt.X>=0&&pt.X<ActualWidth&&pt.Y>=0&&pt.Y<ActualHeight)return;
   combo.IsDropDownOpen=false;SaveAndCloseAsync();
  }),true);
  dropdowns.Add(combo);
  panel.Children.Add(combo);return combo;}
 /// <summary>
 /// Same deferred test as the Deactivated handler, run after a palette or dropdown closes, so a
 /// save skipped earlier because a popup was open happens once it closes.
 /// </summary>
 void CheckOutside()=>Dispatcher.BeginInvoke(async()=>{if(!closed&&!closing&&!picking&&!IsActive&&!colorFields.Any(f=>f.HasOpenPalette)&&!dropdowns.Any(c=>c.IsDropDownOpen))await SaveAndCloseAsync();},System.Windows.Threading.DispatcherPriority.Background);
 void QueuePreview(){previewTimer.Stop();previewTimer.Start();}
 /// <summary>
 /// Returns null when any input is invalid: a blank name, transparency or smoothness outside 0 to
 /// 100, shininess outside 0 to 128, an unparsable colour, or a pattern combo without a selection.
 /// </summary>
 MaterialEditRequest? Draft()
 {if(string.IsNullOrWhiteSpace(name.Text)||!int.TryParse(transparency.Text,out var transparent)||transparent<0||transparent>100||!int.TryParse(shininess.Text,out var shine)||shine<0||shine>128||!int.TryParse(smoothness.Text,out var smooth)||smooth<0||smooth>100||!ScreenColor.TryParseValue(color.Input.Text,out var materialColor)||!ScreenColor.TryParseValue(foregroundColor.Input.Text,out var foregroundHex)||!ScreenColor.TryParseValue(backgroundColor.Input.Text,out var backgroundHex)||foreground.SelectedItem is not ComboBoxItem{Tag:long foregroundId}||background.SelectedItem is not ComboBoxItem{Tag:long backgroundId})return null;
  // An untouched name or category keeps the original string exactly, so stray spaces in the stored
  // value are not trimmed into a false change; edited text is trimmed.
  var materialName=name.Text==original.Name?original.Name:name.Text.Trim();var materialCategory=category.Text==original.Category?original.Category:category.Text.Trim();return new MaterialEditRequest(original,materialName,materialCategory,materialColor.Hex,transparent,shine,smooth,useAppearance.IsChecked==true,foregroundId,foregroundHex.Hex,backgroundId,backgroundHex.Hex,identityInputs.ToDictionary(p=>p.Key,p=>p.Value.Text));}
 /// <summary>
 /// The identity comparison walks the original items; Draft fills r.Identity from the same ids, so
 /// every lookup finds its key.
 /// </summary>
 bool Unchanged(MaterialEditRequest r)=>r.Name==original.Name&&r.Category==original.Category&&r.Color==original.Color&&r.Transparency==original.Transparency&&r.Shininess==original.Shininess&&r.Smoothness==original.Smoothness&&r.UseAppearance==original.UseAppearance&&r.ForegroundId==original.ForegroundId&&r.ForegroundColor==original.ForegroundColor&&r.BackgroundId==original.BackgroundId&&r.BackgroundColor==original.BackgroundColor&&original.Identity.All(item=>r.Identity[item.Id]==item.Value);
 /// <summary>
 /// Order of checks: entry blocking refuses only new saves, so a pending one is still returned; a
 /// closed window counts as saved; active picking refuses. Otherwise callers share the pending
 /// task, and Commit starts only if none exists.
 /// </summary>
 public Task<bool> SaveAndCloseAsync(){if(entryBlocked&&closingTask is null)return Task.FromResult(false);if(closed)return Task.FromResult(true);if(picking)return Task.FromResult(false);return closingTask??=Commit();}
 /// <summary>
 /// Task.Yield keeps Commit from finishing before closingTask is assigned; otherwise the finally
 /// block would clear the field first and the finished task would then stay stored. Invalid input
 /// leaves the window open with a status message.
 /// </summary>
 async Task<bool>Commit(){await Task.Yield();try{var request=Draft();if(request is null){status.Text=Model.Text["MaterialInvalid"];return false;}
   // The save runs only when something changed; afterwards each colour that differs from the
   // original and parses is remembered in the colour library.
   if(!Unchanged(request)){body.IsEnabled=false;status.Text=Model.Text["MaterialSaving"];await Model.SaveProjectMaterial(request);var library=new ColorLibraryStore(Model.Store.Root,Model.Store.Log);foreach(var(hex,before)in new[]{(request.Color,original.Color),(request.ForegroundColor,original.ForegroundColor),(request.BackgroundColor,original.BackgroundColor)})if(hex!=before&&ScreenColor.TryParse(hex,out var remembered))library.Remember(remembered);}
   // Licence denials are reported to the model and show its notice; other errors show their own
   // message. Either way the window stays open and a later trigger can retry, since the finally
   // block clears closingTask and re-enables the form.
   closing=true;Close();return true;}catch(Exception ex){if(ex is FeatureAccessDeniedException){Model.Error(ex);status.Text=Model.LicenseNotice.Message;status.ToolTip=Model.LicenseNotice.Message;}else{status.Text=ex.Message;status.ToolTip=ex.Message;}return false;}finally{if(!closed)body.IsEnabled=true;closingTask=null;}}}
