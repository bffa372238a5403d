/*
 * Bindable view models wrap core records (families, sources, collections, project materials) and
 * raise property-change notifications through Observable. Each one calls back into its
 * BrowserViewModel owner for saving, importing, localized text, tile sizes and animation settings.
 * Family thumbnails load lazily: the Thumbnail getter returns a cached image or starts a load and
 * returns null, and the finished load marshals back to the UI thread to raise Thumbnail again.
 * Owner.LayoutChanged-style calls must reach each card's LayoutChanged so width and height
 * bindings refresh.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Talnozo.Core;
using Talnozo;

namespace Talnozo.UI;

public sealed class FamilyViewModel : Observable
{
 public FamilyViewModel(Family family, BrowserViewModel owner)
 {
  Data=family;Owner=owner;
  // Import is disabled while this card is busy or the owner is importing or transferring anything.
  Place=new AsyncCommand(_=>Owner.Import(this),Owner.Error,_=>!Busy&&!Owner.IsImporting&&!Owner.IsTransferring);
  // Toggles the favorite flag, refreshes the glyph, and defers saving through ScheduleSave.
  Star=new Command(_=>{Data.Favorite=!Data.Favorite;Changed(nameof(FavoriteGlyph));Changed(nameof(Favorite));Owner.ScheduleSave();Owner.FavoriteChanged();});
  Details=new Command(_=>Owner.DetailsRequested?.Invoke(this));
 }
 public Family Data { get; }
 public BrowserViewModel Owner { get; }
 public Rect? ImportAnchor { get; set; }
 ThumbnailRequest ImageRequest => new(Data.CustomImage,Data.PreviewImage,Owner.TransparentPreviews,imageGeneration,false);
 bool busy;
 /// <summary>
 /// Forcing a requery makes WPF re-run CanExecute, so Place enables or disables as soon as Busy
 /// changes.
 /// </summary>
 public bool Busy{get=>busy;set{if(Set(ref busy,value)){Changed(nameof(AnimateBusy));CommandManager.InvalidateRequerySuggested();}}}
 public bool AnimateBusy=>Busy&&Owner.AnimationsEnabled;
 int imageGeneration;Task pendingImage;bool justLoaded;
 public bool JustLoaded{get=>justLoaded;private set=>Set(ref justLoaded,value);}
 /// <summary>
 /// Shows the just-loaded state for 1.4 seconds, then clears it.
 /// </summary>
 public async Task FlashReady(){JustLoaded=true;await Task.Delay(1400);JustLoaded=false;}
 public string BusyText{get=>busyText;set=>Set(ref busyText,value);} public string Name=>Data.DisplayName;
 public string Category=>Data.DisplayCategory; public string FavoriteGlyph=>Data.Favorite?"\uEB52":"\uEB51";
 public bool Favorite=>Data.Favorite; bool selected;
 public bool Selected{get=>selected;set=>Set(ref selected,value);}
 public bool IsList=>Owner.IsList;public double CardWidth=>IsList?Owner.AvailableWidth-10:Owner.TileWidth;
 /// <summary>
 /// Tile images are at least 80 high: TileWidth 90 gives 80, TileWidth 150 gives 132. List rows use
 /// a fixed 66.
 /// </summary>
 public double ImageHeight=>IsList?66:Math.Max(80,Owner.TileWidth-18); public string VersionLabel=>Data.SavedYear>0?"R"+Data.SavedYear:Owner.Text["UnknownVersion"];
 /// <summary>
 /// Sizes from 1048576 bytes show in MB with one decimal, so 2621440 gives "2.5 MB"; smaller ones
 /// show whole KB, so 512000 gives "500 KB".
 /// </summary>
 public string SizeLabel=>Data.Size>=1048576?$"{Data.Size/1048576.0:0.0} MB":$"{Data.Size/1024.0:0} KB"; public string Info=>Category+" · "+SizeLabel;
 public string RecentLabel=>Data.LastUsedUtc?.ToLocalTime().ToString("dd.MM.yyyy HH:mm")??"";
 /// <summary>
 /// The type picker only counts as needed when there is more than one type.
 /// </summary>
 public List<string> Types=>Data.Types; public bool HasTypes=>Types.Count>1;
 public int TypeCount=>Types.Count; public string TypeCountHint=>Owner.Text.Format("TypeCount",TypeCount);
 /// <summary>
 /// Ignores null, unchanged, or unknown type names; a real change saves right away rather than
 /// scheduling.
 /// </summary>
 public string SelectedType{get=>Data.SelectedType;set{if(value==null||Data.SelectedType==value||!Data.Types.Contains(value))return;Data.SelectedType=value;Changed();Owner.Save();}}
 public BitmapSource Thumbnail{get{if(Owner.Thumbnails.TryGet(ImageRequest,out var image))return image;PrepareThumbnail();return null;}}
 /// <summary>
 /// Deduplicates loads: returns a completed task when the image is cached, and returns the running
 /// task when one is already pending for the same request key.
 /// </summary>
 public Task PrepareThumbnail()
 {
  var request=ImageRequest;
  if(Owner.Thumbnails.TryGet(request,out _))return Task.CompletedTask;
  if(pendingImageKey==request.Key&&pendingImage!=null)return pendingImage;
  pendingImageKey=request.Key;return pendingImage=LoadThumbnail(request);
 }
 async Task LoadThumbnail(ThumbnailRequest request)
 {
  // The load resumes off the UI thread, so notification and field updates go through OnUi.
  await Owner.Thumbnails.Load(request).ConfigureAwait(false);
  // Raises Thumbnail only if the card still wants this image, and clears pending state only if no
  // newer request replaced it.
  await Owner.OnUi(()=>{if(ImageRequest.Key==request.Key)Changed(nameof(Thumbnail));if(pendingImageKey==request.Key){pendingImageKey="";pendingImage=null;}}).ConfigureAwait(false);
 }
 public ICommand Place{get;}
 public ICommand Star{get;}
 public ICommand Details{get;}
 string busyText="";string pendingImageKey="";
 public void Updated(bool imageChanged=false)
 {
  // After an image change, the cached thumbnail is dropped and imageGeneration is bumped so later
  // requests carry the new generation, and pending state is reset so the next access starts a
  // fresh load.
  if(imageChanged){Owner.Thumbnails.Invalidate(ImageRequest);imageGeneration++;pendingImage=null;pendingImageKey="";}
  foreach(var name in new[]{nameof(Name),nameof(Category),nameof(Thumbnail),nameof(Info),nameof(VersionLabel),nameof(Types),nameof(HasTypes),nameof(TypeCount),nameof(TypeCountHint),nameof(SelectedType),nameof(RecentLabel)})Changed(name);
 }
 public void ReleaseImage(){pendingImage=null;pendingImageKey="";}
 public void LayoutChanged(){Changed(nameof(IsList));Changed(nameof(CardWidth));Changed(nameof(ImageHeight));}
}

public sealed class SourceViewModel(Source data,BrowserViewModel owner):Observable
{
 public Source Data{get;}=data;
 public string Path=>Data.Path;public bool IsFolder=>Data.IsFolder;
 /// <summary>
 /// Trailing separators are trimmed for folders so GetFileName returns the last folder name, for
 /// example "C:\Lib\Doors\" gives "Doors".
 /// </summary>
 public string Label=>Data.IsFolder?System.IO.Path.GetFileName(Data.Path.TrimEnd('\\','/')):System.IO.Path.GetFileName(Data.Path);
 /// <summary>
 /// Writes go straight into the source record, then the owner is told so it can react to the
 /// changed source set.
 /// </summary>
 public bool Enabled{get=>Data.Enabled;set{Data.Enabled=value;Changed();owner.SourceChanged();}}
 public bool Recursive{get=>Data.Recursive;set{Data.Recursive=value;Changed();owner.SourceChanged();}}
 public ICommand Remove=>new Command(_=>owner.RemoveSource(Data));
}

public sealed class CollectionViewModel(Collection data,List<FamilyViewModel>covers,int count,BrowserViewModel owner):Observable
{
 public BrowserViewModel Owner=>owner;public Collection Data{get;}=data;public List<FamilyViewModel> Covers{get;}=covers;public int Count{get;}=count;
 public string CountLabel=>owner.Text.Format("CollectionCount",Count);
 /// <summary>
 /// Collection cards stay at least 140 wide, with covers 20 shorter than the card.
 /// </summary>
 public double CardWidth=>Math.Max(140,owner.TileWidth);public double CoverHeight=>CardWidth-20;public bool CoversEmpty=>Covers.Count==0;
 public void LayoutChanged(){Changed(nameof(CardWidth));Changed(nameof(CoverHeight));}
}

public sealed class MaterialViewModel(ProjectMaterial data,BrowserViewModel owner):Observable
{
 Brush swatch; ImageSource preview;
 /// <summary>
 /// Built on first access and cached for later reads.
 /// </summary>
 public ImageSource Preview=>preview??(preview=MaterialPreview.Create(Data));
 public ProjectMaterial Data{get;}=data;
 public BrowserViewModel Owner{get;}=owner;
 public bool Favorite=>Owner.Data.FavoriteMaterialKeys.Contains(Data.Key);public string FavoriteGlyph=>Favorite?"\uEB52":"\uEB51";public double CardWidth=>Owner.TileWidth;
 public double ImageHeight=>CardWidth-18;
 public string Tooltip=>Data.Name+"\n"+Owner.Text.Format("MaterialColorHint",Data.Transparency)+"\n"+Owner.Text["EditMaterialHint"];
 /// <summary>
 /// Builds a lit-sphere look once and caches it: a highlight 40 lighter per channel (capped at 255)
 /// at the center, the base color midway, and 45% of each channel at the edge. Base (200,100,50)
 /// gives highlight (240,140,90) and edge (90,45,22). Freezing lets the brush be shared.
 /// </summary>
 public Brush Swatch{get
  {
   if(swatch!=null)return swatch;
   var color=(Color)ColorConverter.ConvertFromString(Data.Color);
   var brush=new RadialGradientBrush{Center=new(.32,.26),GradientOrigin=new(.25,.2),RadiusX=.78,RadiusY=.85};
   brush.GradientStops.Add(new(Color.FromRgb((byte)Math.Min(255,color.R+40),(byte)Math.Min(255,color.G+40),(byte)Math.Min(255,color.B+40)),0));
   brush.GradientStops.Add(new(color,.5));brush.GradientStops.Add(new(Color.FromRgb((byte)(color.R*.45),(byte)(color.G*.45),(byte)(color.B*.45)),1));
   brush.Freeze();return swatch=brush;}}
 /// <summary>
 /// Remove returns false when the key was absent, so one call toggles the favorite. The material
 /// list is rebuilt when favorites are shown so the card can appear or leave.
 /// </summary>
 public ICommand Star=>new Command(_=>{if(!Owner.Data.FavoriteMaterialKeys.Remove(Data.Key))Owner.Data.FavoriteMaterialKeys.Add(Data.Key);Changed(nameof(Favorite));Changed(nameof(FavoriteGlyph));Owner.ScheduleSave();if(Owner.FavoritesVisible)Owner.RefreshMaterials();});
 public ICommand Open=>new AsyncCommand(_=>Owner.OpenProjectMaterial(Data),Owner.Error);
 public void LayoutChanged(){Changed(nameof(CardWidth));Changed(nameof(ImageHeight));}
}
