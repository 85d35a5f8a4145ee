using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace GModAddonShrinker {
//one file inside the .gma, with where it sits in it
public sealed class AddonFile {
  public string FullPath, RelPath;
  public long Size;
  public bool IsUnusedVtx, IsJunk, Excluded;
  public string Reason;   //what happened to the file, for the results
  //shown in the results - how many bytes this file takes up once tidied up (the new content, or the old)
  public long OutSize { get { return NewContent == null ? Size : NewContent.Length; } }
  public byte[] NewContent;   //set only for files we rewrite (eg. a texture with its top mipmaps removed)
  public string LuaText;      //set only for .lua files whose text is rewritten
  public TextureEntry Texture;   //set only for files we can rewrite below
}

//one texture inside the .gma and what the scan worked out about changing it
public sealed class TextureEntry {
  public AddonFile File;
  public VtfInfo Info;
  public TexKind Kind;
  public bool Locked;       //can't be changed
  public int PlannedLevels; //how many mip levels to remove from the top
  public int PlannedFormat = -1;   //format to store it as instead, or -1 to keep its own
  public bool AlphaUsed;    //the image's own alpha channel has transparency in it - decides DXT1 or DXT5
  public bool IsNormalMap;  //used to keep the normals at unit length when it is scaled down
  public int FixedSide;     //a specific size to scale it to instead, or 0

  public bool CanConvert { get { return Info.Problem == null && VtfInfo.IsConvertible(Info.Format) && Kind != TexKind.Warp; } }
  //what a swapped format would have to be - DXT5 when it has alpha to keep
  public int ConvertTarget { get { return AlphaUsed ? 15 : 13; } }
  //what the file will hold once the scan is done with it
  public int OutFormat { get { return PlannedFormat >= 0 ? PlannedFormat : Info.Format; } }
  //bytes one mip level takes up in the output format
  public long MipBytesOut(int level) { return Info.SizeAs(level, OutFormat) - Info.SizeAs(level + 1, OutFormat); }

  //how many mip levels can be removed from the top without the smallest one getting below minSize
  public int MaxLevels(int minSize) {
    if (Info.Problem != null) return 0;
    int l = 0;
    while (l + 1 < Info.Sizes && Math.Max(Info.Width >> (l + 1), Info.Height >> (l + 1)) >= minSize) l++;
    return l;
  }
  /// <summary>
  /// An untouched texture reports its real file size instead of a computed one.
  /// </summary>
  public long SizeAfter(int levels) { return levels == 0 && PlannedFormat < 0 ? File.Size : Info.SizeAs(levels, OutFormat); }
  public string DimsAfter(int levels) { return Math.Max(1, Info.Width >> levels) + "x" + Math.Max(1, Info.Height >> levels); }
  public string DimsNow { get { return Info.Width + "x" + Info.Height; } }
}
}
