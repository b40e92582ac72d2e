/*
 * Holds data items for bound views. PageItem raises change notifications when its thumbnail image
 * or height changes, so a bound view updates after the item is created. ManualTopic is an
 * immutable record of a help topic.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Media.Imaging;

namespace RenraVik.App;

public class PageItem:INotifyPropertyChanged
{
 public required string Title{get;init;}
 public required string Details{get;init;}
 private double thumbnailHeight=118;
 public double ThumbnailHeight
 {
  get=>thumbnailHeight;
  set{thumbnailHeight=value;PropertyChanged?.Invoke(this,new(nameof(ThumbnailHeight)));}
 }
 private BitmapSource? thumbnail;
 public BitmapSource? Thumbnail
 {
  get=>thumbnail;
  set{thumbnail=value;PropertyChanged?.Invoke(this,new(nameof(Thumbnail)));}
 }
 public event PropertyChangedEventHandler? PropertyChanged;
}

internal record ManualTopic(string Id,string Title,string File,string Category);
