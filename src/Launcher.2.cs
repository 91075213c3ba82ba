/*
 * Builds pieces of the launcher window's look and checks its layout. AuditReview renders nothing:
 * it reads the account surface's background image as BGRA pixels, walks the surface's visual tree
 * through AuditChildren, and throws when a visible button, text box or password box leaves the
 * 1672×941 canvas or sits on mostly transparent artwork. Otherwise it writes each control's name
 * and bounds to a JSON file. The other methods are factories for brushes, text, artwork, panels,
 * gem-shaped buttons and tiles, which share the class colours DRim and DTeal and set automation
 * names that the audit reports. SubLine picks the status text from the page and the loaded data.
 */
using System.Windows.Media.Animation;
using System.Reflection;
using System;using System.Collections.Generic;using System.ComponentModel;using System.Diagnostics;using System.Globalization;using System.IO;using System.IO.Compression;using System.Linq;using System.Net;using System.Net.Http;using System.Runtime.InteropServices;using System.Security.Cryptography;using System.Text;using System.Text.RegularExpressions;using System.Threading.Tasks;using System.Web.Script.Serialization;using System.Media;
using System.Windows;using System.Windows.Automation;using System.Windows.Controls;using System.Windows.Input;using System.Windows.Markup;using System.Windows.Media;using System.Windows.Media.Imaging;using System.Windows.Shapes;using System.Windows.Threading;
using WinMedia= System.Windows.Media;using Stream=System.IO.Stream;using Path=System.IO.Path;using Application=System.Windows.Application;using ComboBox=System.Windows.Controls.ComboBox;using KeyEventArgs=System.Windows.Input.KeyEventArgs;using MessageBox=System.Windows.MessageBox;using Point=System.Windows.Point;using Window=System.Windows.Window;using TextBox=System.Windows.Controls.TextBox;using Button=System.Windows.Controls.Button;using Brushes=System.Windows.Media.Brushes;using Brush=System.Windows.Media.Brush;using Color=System.Windows.Media.Color;
using HAlign=System.Windows.HorizontalAlignment;using VAlign=System.Windows.VerticalAlignment;using Stretch=System.Windows.Media.Stretch;using Cursors=System.Windows.Input.Cursors;using Effect=System.Windows.Media.Effects.Effect;using DropShadowEffect=System.Windows.Media.Effects.DropShadowEffect;using ControlTemplate=System.Windows.Controls.ControlTemplate;
using DialogResult=System.Windows.Forms.DialogResult;using DispatcherTimer=System.Windows.Threading.DispatcherTimer;
using Path2=System.Windows.Shapes.Path;using TB=System.Windows.Controls.TextBlock;using Bitmap=System.Drawing.Bitmap;
using CERT=System.Security.Cryptography.X509Certificates.X509Certificate2;using HttpResp=System.Net.Http.HttpResponseMessage;using Dyn=System.Dynamic.IDynamicMetaObjectProvider;using Reg=Microsoft.Win32.RegistryKey;using WinRt=System.Windows.Media.FontFamily;using Br0=System.Windows.Media.Brush;using FoldPath=System.IO.Path;using IPath=System.Windows.Shapes.Path;

public partial class Launcher : Window {
    /// <summary>
    /// Returns without output if either panel is null. The first child of the surface must be an
    /// Image with a BitmapSource, or the casts throw. Converting to Bgra32 makes each pixel four
    /// bytes with alpha at offset 3, so the stride is the width times four.
    /// </summary>
    void AuditReview(string file) {
      if (accountPanel == null || accountSurface == null) return;
      // Forces a layout pass so that ActualWidth, ActualHeight and the transforms read during the
      // walk are current.
      accountSurface.UpdateLayout();
      var bg = (Image)accountSurface.Children[0];
      var src = new FormatConvertedBitmap((BitmapSource)bg.Source, WinMedia.PixelFormats.Bgra32, null, 0);
      int w = src.PixelWidth, h = src.PixelHeight, stride = w * 4;
      var px = new byte[stride * h]; src.CopyPixels(px, stride, 0);
      var rows = new List<object>();
      AuditChildren(accountSurface, accountSurface, px, w, h, stride, rows);
      // Any exception from the walk propagates before this line, so a failing control leaves no
      // layout file behind.
      File.WriteAllText(Path.Combine(CaptureDirectory, file + ".layout.json"), Engine.Json.Serialize(new { controls = rows, transparentEdges = true, declaredWidth = 1672, declaredHeight = 941 }));
    }
    /// <summary>
    /// Depth-first walk that adds a row per matched control, in visual-tree order.
    /// </summary>
    void AuditChildren(DependencyObject root, Canvas surface, byte[] pixels, int w, int h, int stride, List<object> rows) {
      int count = VisualTreeHelper.GetChildrenCount(root);
      for(int i=0;i<count;i++){
        var child = VisualTreeHelper.GetChild(root,i);
        var element = child as FrameworkElement;
        // Children that are not FrameworkElements or are not visible are skipped together with
        // their whole subtree. Matched controls are not descended into, so a button's own template
        // parts are never checked.
        if(element != null && element.IsVisible){
          if(element is Button || element is TextBox || element is PasswordBox){
            // Bounds are taken in surface coordinates, so margins, panel offsets and render
            // transforms between the control and the surface are included.
            var p = element.TransformToAncestor(surface).TransformBounds(new Rect(0,0,element.ActualWidth,element.ActualHeight));
            if(p.Left<0 || p.Top<0 || p.Right>1672 || p.Bottom>941) throw new Exception("Control exceeds review canvas");
            // Five probes are checked: each corner inset by 4 units, and the centre.
            foreach(var sample in new Point[]{new Point(p.Left+4,p.Top+4),new Point(p.Right-4,p.Top+4),new Point(p.Left+4,p.Bottom-4),new Point(p.Right-4,p.Bottom-4),new Point(p.Left+p.Width/2,p.Top+p.Height/2)}){
              // Scales canvas coordinates to bitmap pixels and clamps to the image. With an
              // 836×470 bitmap, a probe at (100, 200) maps to x = 100·836/1672 = 50 and y =
              // 200·470/941 = 99.
              int x=Math.Max(0,Math.Min(w-1,(int)(sample.X*w/1672))), y=Math.Max(0,Math.Min(h-1,(int)(sample.Y*h/941)));
              // An alpha below 128, i.e. more than half transparent, counts as outside the
              // artwork. The message carries the control's automation name.
              if(pixels[y*stride+x*4+3] < 128) throw new Exception("Control outside launcher artwork: "+ element.GetValue(AutomationProperties.NameProperty));
            }
            rows.Add(new { name = Convert.ToString(element.GetValue(AutomationProperties.NameProperty)), x=p.X, y=p.Y, width=p.Width, height=p.Height });
          } else AuditChildren(child,surface,pixels,w,h,stride,rows);
        }
      }
    }

    /// <summary>
    /// Copies only the RGB of the colour and substitutes the given alpha. B(c, 115) gives about 45%
    /// opacity.
    /// </summary>
    static Brush B(Color c, byte a=255){ return new SolidColorBrush(Color.FromArgb(a,c.R,c.G,c.B)); }
    /// <summary>
    /// Each read builds a new FontFamily instance.
    /// </summary>
    static WinRt Serif { get { return new WinRt("Georgia"); } }
    TB DT(string text, double size, Color c, bool serif=false, double spacing=0){
      var t=new TB{Text=text,FontSize=size,Foreground=B(c), FontFamily=serif?Serif:new WinRt("Segoe UI"), TextTrimming=TextTrimming.CharacterEllipsis};
      // Any positive spacing value gives the same result: line height becomes 1.2 × size, so 11 pt
      // text gets 13.2. The value itself does not affect the result.
      if(spacing>0){t.SetValue(TB.LineHeightProperty,size*1.2);}
      return t;
    }
    /// <summary>
    /// Puts a thin space between characters, so "EVENTS" becomes six letters separated by five thin
    /// spaces, giving a letter-spaced heading.
    /// </summary>
    static string Spaced(string s){ return string.Join("\u2009",s.ToCharArray().Select(ch=>ch.ToString()).ToArray()); }

    // Loads launcher/dashboard artwork from the executable resources.
    System.Windows.Controls.Image Art(string resource, double w, double h, System.Windows.Media.Stretch stretch = System.Windows.Media.Stretch.UniformToFill) {
      // The image gets a fixed size, and the bitmap fills it according to the stretch mode.
      var image = new System.Windows.Controls.Image { Width = w, Height = h, Stretch = stretch };
      using (var stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(resource)) {
        var bitmap = new System.Windows.Media.Imaging.BitmapImage();
        // OnLoad decodes the whole stream during EndInit, which is why the stream can be disposed
        // when the using block ends. Freeze makes the bitmap immutable and usable from other
        // threads.
        bitmap.BeginInit(); bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad; bitmap.StreamSource = stream; bitmap.EndInit(); bitmap.Freeze();
        image.Source = bitmap;
      }
      return image;
    }
    /// <summary>
    /// Uses the same loading steps as Art, but returns a brush that crops to fill whatever element
    /// it paints.
    /// </summary>
    System.Windows.Media.ImageBrush ArtBrush(string resource) {
      using (var stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(resource)) {
        var bitmap = new System.Windows.Media.Imaging.BitmapImage();
        bitmap.BeginInit(); bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad; bitmap.StreamSource = stream; bitmap.EndInit(); bitmap.Freeze();
        return new System.Windows.Media.ImageBrush(bitmap) { Stretch = System.Windows.Media.Stretch.UniformToFill };
      }
    }

    /// <summary>
    /// The gradient angle of 90 runs from top to bottom, from a lighter, more transparent navy to a
    /// darker, more opaque one.
    /// </summary>
    Border Plate(UIElement child, double pad=12){ return new Border{CornerRadius=new CornerRadius(14),Padding=new Thickness(pad),Margin=new Thickness(0,10,0,0),BorderBrush=B(DRim,115),BorderThickness=new Thickness(1),Background=new LinearGradientBrush(Color.FromArgb(140,40,46,92),Color.FromArgb(180,16,20,52),90),Child=child}; }
    /// <summary>
    /// DockPanel order matters here. The optional right-hand link is added first so it claims the
    /// right edge, then the heading docks left, and the last child fills the gap.
    /// </summary>
    UIElement Label(string text,string right=null,Action click=null){
      var row=new DockPanel{Margin=new Thickness(0,0,0,8),LastChildFill=true};
      if(right!=null){var r=DT(right,11,DTeal); r.Cursor=Cursors.Hand; if(click!=null)r.MouseLeftButtonUp+=(o,e)=>click(); DockPanel.SetDock(r,Dock.Right); row.Children.Add(r);}
      var l=DT(Spaced(text),11,Color.FromRgb(207,210,245),true); DockPanel.SetDock(l,Dock.Left); row.Children.Add(l);
      // This rule fills the space between heading and link. Its angle of 0 fades from lavender on
      // the left to transparent on the right.
      row.Children.Add(new Border{Height=1,Margin=new Thickness(8,0,8,0),VerticalAlignment=System.Windows.VerticalAlignment.Center,Background=new LinearGradientBrush(Color.FromArgb(70,203,184,245),Colors.Transparent,0)});
      return row;
    }
    /// <summary>
    /// The button text is placed into the template markup as a single-quoted attribute value and is
    /// parsed as XAML. The Rim and Gem paths share one hexagon outline, and the gem's 2-unit margin
    /// shows a gold rim around it.
    /// </summary>
    Button Gem(string text,bool enabled,string tip){
      var b=new Button{Width=128,Height=40,IsEnabled=enabled,Cursor=enabled?Cursors.Hand:Cursors.Arrow,ToolTip=tip};
      b.Template=(ControlTemplate)XamlReader.Parse("<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' TargetType='Button'><Grid><Path Name='Rim' Stretch='Fill' Data='M 12,0 L 88,0 100,50 88,100 12,100 0,50 Z'><Path.Fill><LinearGradientBrush StartPoint='0,0' EndPoint='0,1'><GradientStop Color='#f3d9a0' Offset='0'/><GradientStop Color='#9c7436' Offset='1'/></LinearGradientBrush></Path.Fill></Path><Path Name='Gem' Margin='2' Stretch='Fill' Data='M 12,0 L 88,0 100,50 88,100 12,100 0,50 Z'><Path.Fill><LinearGradientBrush StartPoint='0,0' EndPoint='0,1'><GradientStop Color='#7ff7ef' Offset='0'/><GradientStop Color='#24d9dc' Offset='.38'/><GradientStop Color='#0a7f95' Offset='.7'/><GradientStop Color='#063e59' Offset='1'/></LinearGradientBrush></Path.Fill></Path><TextBlock Text='"+text+"' FontFamily='Georgia' FontSize='16' Foreground='#05222c' HorizontalAlignment='Center' VerticalAlignment='Center'/></Grid><ControlTemplate.Triggers><Trigger Property='IsEnabled' Value='False'><Setter TargetName='Gem' Property='Opacity' Value='.55'/><Setter TargetName='Rim' Property='Opacity' Value='.6'/></Trigger><Trigger Property='IsMouseOver' Value='True'><Setter TargetName='Rim' Property='Fill' Value='#fff2c4'/></Trigger></ControlTemplate.Triggers></ControlTemplate>");
      // Without this, a disabled button would show no tooltip, and the tip is passed in alongside
      // the enabled flag.
      ToolTipService.SetShowOnDisabled(b,true);
      // This name is what AuditChildren records and quotes in its error messages.
      AutomationProperties.SetName(b,text);
      return b;
    }
    /// <summary>
    /// When on is true, the tile shows a teal glyph, a teal border and a glow. Otherwise it uses a
    /// white glyph and the rim colour. The glyph string is path markup, parsed once per tile.
    /// </summary>
    Border Tile(string label,string glyph,bool on,Action click){
      var sp=new StackPanel{HorizontalAlignment=HAlign.Center,VerticalAlignment=System.Windows.VerticalAlignment.Center};
      sp.Children.Add(new Path2{Data=WinMedia.Geometry.Parse(glyph),Fill=on?B(DTeal):Brushes.White,Width=19,Height=19,Stretch=Stretch.Uniform,HorizontalAlignment=HAlign.Center});
      var tl=DT(Spaced(label),10.5,on?Colors.White:Color.FromRgb(233,234,255),true); tl.HorizontalAlignment=HAlign.Center; tl.Margin=new Thickness(0,4,0,0);
      sp.Children.Add(tl);
      var t=new Border{Height=58,CornerRadius=new CornerRadius(12),Margin=new Thickness(4,0,4,0),Child=sp,Cursor=Cursors.Hand,BorderThickness=new Thickness(1),BorderBrush=on?B(DTeal):B(DRim,100),Background=new LinearGradientBrush(Color.FromArgb(130,40,46,92),Color.FromArgb(180,16,20,52),90)};
      // A shadow depth of zero places the blur evenly around the border, so it reads as a glow
      // rather than a shadow.
      if(on)t.Effect=new DropShadowEffect{Color=DTeal,BlurRadius=14,ShadowDepth=0,Opacity=0.35};
      t.MouseLeftButtonUp+=(o,e)=>click();
      AutomationProperties.SetName(t,label);
      return t;
    }

    // Status line under the companion title: schedule state on the events page,
    // otherwise the account state, with a season line while nothing is loaded.
    string SubLine() {
      // A live sync takes precedence over cached data. A non-null schedule that is neither live
      // nor cached reports as unavailable.
      if(dashPage=="events") return dashEvents==null ? "● LOADING SCHEDULE" : "● "+(dashEvents.Live ? "SYNCED WITH SERVER" : dashEvents.Cached ? "OFFLINE · LAST SYNCED" : "SCHEDULE UNAVAILABLE").ToUpperInvariant();
      // An online account with three characters reads "● ONLINE · 3 HEROES". The roster is only
      // used when the page is not "events".
      if(dashRoster!=null) return "● "+(dashRoster.accountOnline?"ONLINE":"OFFLINE") + " · "+dashRoster.characters.Length+" HEROES";
      return "● GALDEDOR SEASON 22";
    }
}
