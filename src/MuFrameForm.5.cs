/*
 * Paints the form's custom chrome off-screen: Backdrop draws a gradient title bar with stars,
 * glow, wings and a centre gem, and BackdropV7 draws a stone-textured bar instead. The remaining
 * helpers draw buttons, slots, insets and shadowed text in the same style. The MU art fields are
 * filled once by LoadMuArt, which the Stone property triggers, and StoneFill, BackdropV7's corners
 * and MuButton read those fields. They therefore depend on Stone having returned true, which means
 * muBack is non-null. Sizes are derived from the form's TOP bar height and its S and Px scale
 * values.
 */
using System;
using System.IO;
using System.Drawing;
using System.Drawing.Drawing2D;
using Forms = System.Windows.Forms;

internal sealed partial class MuFrameForm : Forms.Form
{
    Bitmap Backdrop(int W,int H)
	{
        // Sizes are clamped to at least 1 because the Bitmap and gradient brush constructors reject
        // zero or negative dimensions, for example while the window is minimised.
        W=Math.Max(1,W);H=Math.Max(1,H);
        // The returned bitmap belongs to the caller, which must dispose it; only the Graphics
        // drawn on it is released here.
        Bitmap bmp=new Bitmap(W,H);
        using(Graphics g=Graphics.FromImage(bmp))
        {
            g.SmoothingMode=SmoothingMode.AntiAlias;
            g.InterpolationMode=InterpolationMode.HighQualityBicubic;
            g.Clear(BackColor);
            using(LinearGradientBrush grd=new LinearGradientBrush(new Rectangle(0,0,W,TOP),Color.FromArgb(22,20,54),Color.FromArgb(7,8,24),90f)) g.FillRectangle(grd,0,0,W,TOP);
            using(GraphicsPath path=new GraphicsPath())
            {
                // This ellipse is two thirds of the width, centred, and spans from -TOP to 2*TOP,
                // so only its middle third falls inside the bar. For example, with W=900 and
                // TOP=40 it is placed at x=150, y=-40 with size 600x120.
                path.AddEllipse(W/2-W/3,-TOP,W*2/3,TOP*3);
                // The path gradient runs from a translucent violet centre to fully transparent
                // edges, giving a soft glow with no visible outline.
                using(PathGradientBrush pg=new PathGradientBrush(path)){pg.CenterColor=Color.FromArgb(70,120,90,200);pg.SurroundColors=new Color[]{Color.FromArgb(0,0,0,0)};g.FillPath(pg,path);}
            }
            // The fixed seed makes the star pattern identical on every redraw at the same width,
            // so repainting does not make the stars jump.
            Random rnd=new Random(7);
            // There is one star per 9 pixels of width, so W=900 gives 100 single-pixel dots with
            // random alpha between 40 and 149. Each dot sits 4 px clear of the bar's top and
            // bottom.
            for(int i=0;i<W/9;i++)
            {int a=rnd.Next(40,150);using(SolidBrush b=new SolidBrush(Color.FromArgb(a,220,225,255))) g.FillRectangle(b,rnd.Next(W),rnd.Next(4,TOP-4),1,1);}
            using(Pen p=new Pen(Color.FromArgb(2,3,10),1f)) g.DrawRectangle(p,0,0,W-1,H-1);
            using(LinearGradientBrush lg=new LinearGradientBrush(new Rectangle(0,0,W,H),Color.FromArgb(196,182,236),Color.FromArgb(120,98,190),90f))
                using(Pen p=new Pen(lg,2f)) g.DrawRectangle(p,2,2,W-5,H-5);
            using(Pen p=new Pen(Color.FromArgb(150,240,236,255),1f)) g.DrawLine(p,3,1,W-4,1);
            // Both end colours are replaced by the InterpolationColors blend below, which goes
            // transparent, bright, transparent. The result is a separator line that glows in the
            // middle and fades out at the ends.
            using(LinearGradientBrush lg=new LinearGradientBrush(new Point(0,0),new Point(W,0),Color.FromArgb(0,64,224,220),Color.FromArgb(0,64,224,220)))
            {
                ColorBlend blend=new ColorBlend();blend.Colors=new Color[]{Color.FromArgb(0,64,224,220),Color.FromArgb(220,90,235,230),Color.FromArgb(0,64,224,220)};blend.Positions=new float[]{0f,0.5f,1f};lg.InterpolationColors=blend;
                using(Pen p=new Pen(lg,1.5f)) g.DrawLine(p,4,TOP-1,W-4,TOP-1);
            }
            // The gem is drawn 2 px taller than the bar, so it overhangs the separator line.
            int gs=TOP+2;
            // The loop runs with side=-1 for the left wing and then side=+1 for the mirrored right
            // wing.
            for(int side=-1;side<=1;side+=2)
            {
                using(GraphicsPath path=new GraphicsPath())
                {
                    // Each wing starts 6 px inside the gem's edge at ax and reaches 36% of the
                    // width from the centre at ex.
                    float ax=W/2+side*(gs/2-6),ex=W/2+side*(W*0.36f);
                    path.AddBezier(ax,TOP-9,ax+side*60,TOP-4,ex-side*120,TOP-2,ex,TOP-1);
                    // The two Béziers go out along the upper curve and back along the lower one,
                    // closing into a thin tapered sliver.
                    path.AddBezier(ex,TOP-1,ex-side*120,TOP-0.5f,ax+side*60,TOP,ax,TOP-3);
                    path.CloseFigure();
                    // Substituting ax+1 avoids a zero-length gradient, which the
                    // LinearGradientBrush constructor rejects.
                    using(LinearGradientBrush lg=new LinearGradientBrush(new PointF(ax,0),new PointF(ex==ax?ax+1:ex,0),Color.FromArgb(235,236,230,255),Color.FromArgb(0,150,120,220))) g.FillPath(lg,path);
                }
            }
            if(!inWorld || Compact || Environment.GetEnvironmentVariable("EMPYREAN_FRAME_V4_BAR")=="1")
            {
                // The logo is scaled to height TOP-4 and keeps its aspect ratio; for example, a
                // 200x100 logo with TOP=40 is drawn at 72x36.
                int LH=TOP-4,LW=logo.Width*LH/logo.Height;
                g.DrawImage(logo,8,2,LW,LH);
            }
            g.DrawImage(gem,W/2-gs/2,-1,gs,gs);
            if(!inWorld)
                using(Font f=F("Palatino Linotype",12f,FontStyle.Regular))
                {
                    // This gradient is defined over a 20 px tall band starting at y=10 and tiles
                    // outside it, so text centred in the bar picks up the light-to-lavender shade.
                    using(LinearGradientBrush lg=new LinearGradientBrush(new Rectangle(0,10,10,20),Color.FromArgb(240,236,255),Color.FromArgb(170,150,220),90f))
                        using(SolidBrush sh=new SolidBrush(Color.FromArgb(160,0,0,8)))
                        using(StringFormat fs=new StringFormat(StringFormatFlags.NoWrap){Alignment=StringAlignment.Far,LineAlignment=StringAlignment.Center},
                            fr=new StringFormat(StringFormatFlags.NoWrap){Alignment=StringAlignment.Near,LineAlignment=StringAlignment.Center})
                        {
                            // The left tagline is right-aligned to end 14 px before the gem. Its
                            // shadow copy is offset by (1,1) and drawn first so the coloured text
                            // lies on top.
                            RectangleF rl=new RectangleF(0,-2,W/2-gs/2-14,TOP);RectangleF sl=rl;sl.Offset(1,1);
                            g.DrawString("E N T E R   T H E   E M P Y R E A N",f,sh,sl,fs);g.DrawString("E N T E R   T H E   E M P Y R E A N",f,lg,rl,fs);
                            RectangleF rr=new RectangleF(W/2+gs/2+14,-2,W/2,TOP);RectangleF sr=rr;sr.Offset(1,1);
                            g.DrawString("Y O U R   N E X T   L E G E N D   A W A I T S",f,sh,sr,fr);g.DrawString("Y O U R   N E X T   L E G E N D   A W A I T S",f,lg,rr,fr);
                        }
                }
            // The divider is placed 8 px left of a strip two Px(44f) widths wide at the right
            // edge, and it stops Px(12f) short of the bar's top and bottom.
            int dx=W-4-Px(44f)-Px(44f);
            using(Pen p=new Pen(Color.FromArgb(110,150,140,200),1f)) g.DrawLine(p,dx-Px(8f),Px(12f),dx-Px(8f),TOP-Px(12f));
        }
        return bmp;
    }

    // MU OZT art: 32- or 24-bit pixels after a 22-byte header plus id field
    static Bitmap OztLoad(string path)
    {
        byte[] d=File.ReadAllBytes(path);
        // Width and height are little-endian 16-bit values, so bytes 0x00,0x01 give 256. Byte 4 is
        // the length of an id field that is skipped before the pixels. A file shorter than 22
        // bytes throws IndexOutOfRangeException here, before the InvalidDataException checks run.
        int idl=d[4],w=d[16]|(d[17]<<8),h=d[18]|(d[19]<<8),bpp=d[20],img=d[21],bot=d[6];
        if(bot!=2||(bpp!=32&&bpp!=24)||w<=0||h<=0) throw new InvalidDataException("unsupported OZT "+Path.GetFileName(path));
        // Bit 32 of the descriptor byte marks rows stored top-down; without it, rows are bottom-up
        // and are flipped when copied.
        int off=22+idl,n=bpp/8;bool top=(img&32)!=0;
        // The file must hold every pixel; for example, a 4x2 image at 32 bpp with an empty id
        // field needs 22+32=54 bytes.
        if(off+w*h*n>d.Length) throw new InvalidDataException("short OZT "+Path.GetFileName(path));
        Bitmap b=new Bitmap(w,h,System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        System.Drawing.Imaging.BitmapData bd=b.LockBits(new Rectangle(0,0,w,h),System.Drawing.Imaging.ImageLockMode.WriteOnly,System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        byte[] row=new byte[w*4];
        for(int y=0;y<h;y++)
        {
            // Bytes are copied in file order into Format32bppArgb's B,G,R,A memory layout, and
            // 24-bit pixels get an opaque alpha of 255.
            for(int x=0;x<w;x++){int s=off+(y*w+x)*n;row[x*4]=d[s];row[x*4+1]=d[s+1];row[x*4+2]=d[s+2];row[x*4+3]=(n==4?d[s+3]:(byte)255);}
            // Rows are addressed through Stride rather than w*4 so the destination row start is
            // always taken from the locked bitmap.
            System.Runtime.InteropServices.Marshal.Copy(row,0,bd.Scan0+(top?y:h-1-y)*bd.Stride,w*4);
        }
        // The caller owns the returned bitmap.
        b.UnlockBits(bd);return b;
    }

    void LoadMuArt()
    {
        // The flag is set before any file is read, so a failed load is not retried on each call
        // through Stone.
        if(muTried) return;muTried=true;
        try
        {
            string iface=Path.Combine(root,"Data","Interface");
            byte[] mat=File.ReadAllBytes(Path.Combine(iface,"newui_msgbox_back.OZJ"));
            // The first 24 bytes are skipped and the rest is decoded as an ordinary image. It is
            // copied into a new Bitmap because an image from Image.FromStream needs its stream
            // kept open, and that stream is disposed here.
            using(MemoryStream ms=new MemoryStream(mat,24,mat.Length-24)) using(Image decoded=Image.FromStream(ms)) muBack=new Bitmap(decoded);
            muTop=OztLoad(Path.Combine(iface,"newui_msgbox_top.OZT"));
            muBottom=OztLoad(Path.Combine(iface,"newui_msgbox_bottom.OZT"));
            muBtn=OztLoad(Path.Combine(iface,"newui_btn_empty.OZT"));
            muExit=OztLoad(Path.Combine(iface,"newui_exit_00.OZT"));
            // The log line records which bar variant the environment variables select, along with
            // the backdrop size.
            MuFrame.Log(root,"frame: MU window art loaded for the "+(Environment.GetEnvironmentVariable("EMPYREAN_FRAME_V7_BAR")=="1"?"v7":(Emp?"v9 empyrean":("v8 "+(Environment.GetEnvironmentVariable("EMPYREAN_FRAME_STYLE")=="silver"?"silver":"gold"))))+" bar, frame v9.1 preview 2026-11-10 (back "+muBack.Width+"x"+muBack.Height+")");
        }
        catch(Exception ex){muBack=null;MuFrame.Log(root,"frame: MU window art unavailable ("+ex.Message+"); v6 look");}
    }

    // The stone look needs the MU window art; the v6 and v4 bars opt out.
    bool Stone
    {
        // The v6 and v4 opt-outs are checked before LoadMuArt, so those bars never read the art
        // files.
        get
        {
            if(Environment.GetEnvironmentVariable("EMPYREAN_FRAME_V6_BAR")=="1"
                || Environment.GetEnvironmentVariable("EMPYREAN_FRAME_V4_BAR")=="1")return false;
            // If any OZT file fails, the catch in LoadMuArt nulls muBack, so this returns false
            // even though some other art fields may already be set.
            LoadMuArt();return muBack!=null;
        }
    }
    void StoneFill(Graphics g,Rectangle r,int shade)
    {
        using(TextureBrush tb=new TextureBrush(muBack,WrapMode.Tile))
        {
            // The tile scale is 0.75*S but never below 1; for example, S=2 gives 1.5 and S=1 gives
            // 1.
            tb.ScaleTransform(Math.Max(1f,S*0.75f),Math.Max(1f,S*0.75f));
            g.FillRectangle(tb,r);
        }
        // shade is the alpha of a black overlay used to darken the stone; 0 or less skips the
        // overlay.
        if(shade>0)using(SolidBrush sh=new SolidBrush(Color.FromArgb(shade,0,0,0)))g.FillRectangle(sh,r);
    }
    // MU groove: 1px black over 1px light gray
    static void Engrave(Graphics g,int x0,int y0,int x1,int y1)
    {
        // The highlight goes 1 px right of a vertical line (x0==x1) and 1 px below any other line,
        // forming a groove.
        using(Pen p=new Pen(Color.FromArgb(200,0,0,0),1f))g.DrawLine(p,x0,y0,x1,y1);
        using(Pen p=new Pen(Color.FromArgb(90,190,190,190),1f))
        { if(x0==x1)g.DrawLine(p,x0+1,y0,x1+1,y1);else g.DrawLine(p,x0,y0+1,x1,y1+1); }
    }
    /// <summary>
    /// The source rectangle is in bitmap pixels and is stretched into the floating-point
    /// destination.
    /// </summary>
    void Art(Graphics g,Bitmap src,Rectangle s,RectangleF d){g.DrawImage(src,d,s,GraphicsUnit.Pixel);}

    // stone backdrop: stone field; corners are MU's own art (msgbox top/bottom
    // OZT), edges are slim gray/graphite grooves
    Bitmap BackdropV7(int W,int H)
	{
        W=Math.Max(1,W);H=Math.Max(1,H);
        Bitmap bmp=new Bitmap(W,H);
        using(Graphics g=Graphics.FromImage(bmp))
        {
            g.InterpolationMode=InterpolationMode.HighQualityBicubic;
            g.PixelOffsetMode=PixelOffsetMode.HighQuality;
            g.SmoothingMode=SmoothingMode.AntiAlias;
            // The whole bitmap is tiled with stone and darkened by an alpha-40 black overlay.
            StoneFill(g,new Rectangle(0,0,W,H),40);
            using(LinearGradientBrush lg=new LinearGradientBrush(new Rectangle(0,0,W,TOP),Color.FromArgb(30,255,255,255),Color.FromArgb(70,0,0,0),90f))
                g.FillRectangle(lg,0,0,W,TOP);
            // black MU edge, then the gray/graphite band
            using(Pen p=new Pen(Color.FromArgb(255,6,6,6),1f))g.DrawRectangle(p,0,0,W-1,H-1);
            // Together with the lines around it, this forms a nested black, light gray and
            // graphite border, each one pixel in from the previous.
            using(Pen p=new Pen(Color.FromArgb(255,150,150,150),1f))g.DrawRectangle(p,1,1,W-3,H-3);
            using(Pen p=new Pen(Color.FromArgb(255,70,70,70),1f))g.DrawRectangle(p,2,2,W-5,H-5);
            // Dark, light and dark lines just above TOP engrave the bar's lower edge.
            using(Pen p=new Pen(Color.FromArgb(255,10,10,10),1f))g.DrawLine(p,3,TOP-3,W-4,TOP-3);
            using(Pen p=new Pen(Color.FromArgb(255,160,160,160),1f))g.DrawLine(p,3,TOP-2,W-4,TOP-2);
            using(Pen p=new Pen(Color.FromArgb(255,20,20,20),1f))g.DrawLine(p,3,TOP-1,W-4,TOP-1);
            // MU's own corner art (msgbox top/bottom OZT)
            if(!Compact)
            {
                float k=0.8f*S;
                // The top corners take 58x30 crops from the left and right ends of muTop. The
                // bottom corners take 46x26 crops starting 24 px down in muBottom and are placed
                // so their lower edge lands on TOP; for example, S=1.25 gives k=1 and native size.
                Rectangle tl=new Rectangle(0,0,58,30),tr=new Rectangle(muTop.Width-58,0,58,30);
                Rectangle bl=new Rectangle(0,24,46,26),br=new Rectangle(muBottom.Width-46,24,46,26);
                Art(g,muTop,tl,new RectangleF(0,0,58*k,30*k));
                Art(g,muTop,tr,new RectangleF(W-58*k,0,58*k,30*k));
                Art(g,muBottom,bl,new RectangleF(0,TOP-26*k,46*k,26*k));
                Art(g,muBottom,br,new RectangleF(W-46*k,TOP-26*k,46*k,26*k));
            }
            if(!inWorld)
            {
                int LH=TOP-Px(8f),LW=logo.Width*LH/logo.Height;
                // In compact mode the logo moves closer to the edge, because no corner art is
                // drawn there.
                g.DrawImage(logo,Compact?Px(6f):Px(30f),Px(4f),LW,LH);
                g.TextRenderingHint=System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                using(Font f=F("Segoe UI Semibold",Compact?12f:15f,FontStyle.Regular))
                    using(SolidBrush brush=new SolidBrush(MuGold),shadow=new SolidBrush(Color.FromArgb(200,0,0,0)))
                    using(StringFormat fs=new StringFormat(StringFormatFlags.NoWrap){Alignment=StringAlignment.Center,LineAlignment=StringAlignment.Center})
                    {
                        // The title is centred in the bar minus Px(2f), with a black shadow one
                        // pixel down and right.
                        RectangleF rc=new RectangleF(0,0,W,TOP-Px(2f));RectangleF sc=rc;sc.Offset(1,1);
                        g.DrawString("Enter the Empyrean",f,shadow,sc,fs);g.DrawString("Enter the Empyrean",f,brush,rc,fs);
                        }
                }
            }
        return bmp;
    }
    // 3-slice MU button OZT (108x29 raw strips: normal/down/focus)
    void MuButton(Graphics g,Rectangle r,int state,string text,float px)
    {
        // state is clamped to 0..2 and selects one 29 px tall strip, so state 2 reads from y=58.
        // Caps are 8*S*0.9 wide but never more than a third of the button; for example, S=1.5 and
        // width 30 give min(10.8, 10)=10.
        int oy=29*Math.Max(0,Math.Min(2,state)),cap=8;float capW=Math.Min(cap*S*0.9f,r.Width/3f);
        g.InterpolationMode=InterpolationMode.HighQualityBicubic;
        g.PixelOffsetMode=PixelOffsetMode.HighQuality;
        Art(g,muBtn,new Rectangle(0,oy,cap,29),new RectangleF(r.Left,r.Top,capW,r.Height));
        // Only the middle slice is stretched to the button's width; the two caps keep their
        // proportions.
        Art(g,muBtn,new Rectangle(cap,oy,108-cap*2,29),new RectangleF(r.Left+capW,r.Top,r.Width-capW*2f,r.Height));
        Art(g,muBtn,new Rectangle(108-cap,oy,cap,29),new RectangleF(r.Right-capW,r.Top,capW,r.Height));
        if(text!=null)using(Font f=F("Segoe UI",px,FontStyle.Regular))
            using(SolidBrush br=new SolidBrush(state==1?MuGold:MuWhite),bk=new SolidBrush(Color.FromArgb(220,0,0,0)))
            using(StringFormat fs=new StringFormat(StringFormatFlags.NoWrap){Alignment=StringAlignment.Center,LineAlignment=StringAlignment.Center,Trimming=StringTrimming.None})
            {
                // The label is lifted 1 px, and its shadow sits 1 px down and right.
                RectangleF rc=new RectangleF(r.Left,r.Top-1,r.Width,r.Height);RectangleF sc=rc;sc.Offset(1,1);
                g.DrawString(text,f,bk,sc,fs);g.DrawString(text,f,br,rc,fs);
            }
    }
    void MuText(Graphics g,string s,string family,float px,Color c,float x,float y,float w,bool center=false)
    {
        using(Font f=F(family,px,FontStyle.Regular))
            using(SolidBrush br=new SolidBrush(c),bk=new SolidBrush(Color.FromArgb(210,0,0,0)))
            using(StringFormat fs=new StringFormat(StringFormatFlags.NoWrap){Alignment=center?StringAlignment.Center:StringAlignment.Near,Trimming=StringTrimming.EllipsisCharacter})
            {
                g.DrawString(s,f,bk,new RectangleF(x+1,y+1,w,f.Height+2),fs);
                g.DrawString(s,f,br,new RectangleF(x,y,w,f.Height+2),fs);
            }
    }
    float TextW(Graphics g,string s,string family,float px)
    {
        // GenericTypographic measures without GDI+'s default padding, so Px(2f) is added as a
        // small margin. The 4000 layout width keeps ordinary strings on one line.
        using(Font f=F(family,px,FontStyle.Regular))return g.MeasureString(s,f,4000,StringFormat.GenericTypographic).Width+Px(2f);
    }
    // MU inventory slot: black interior, cropped to fit
    void Slot(Graphics g,Rectangle r,Image img,bool hot)
    {
        using(SolidBrush b=new SolidBrush(Color.FromArgb(235,10,10,10)))g.FillRectangle(b,r);
        if(img!=null)
        {
            // Drawing is clipped to the slot's interior, 1 px inside the border. g.Clip returns a
            // copy of the region, so that copy is restored and disposed afterwards.
            Region clip=g.Clip;g.SetClip(new Rectangle(r.Left+1,r.Top+1,r.Width-2,r.Height-2),CombineMode.Intersect);
            // The larger scale ratio makes the image cover the slot, with overflow clipped. For
            // example, an 80x40 image in a 40x40 slot scales by 1 and is drawn at x offset -20.
            float sc=Math.Max(r.Width/(float)img.Width,r.Height/(float)img.Height),dw=img.Width*sc,dh=img.Height*sc;
            g.InterpolationMode=InterpolationMode.HighQualityBicubic;g.DrawImage(img,r.Left+(r.Width-dw)/2,r.Top+(r.Height-dh)/2,dw,dh);
            g.Clip=clip;clip.Dispose();
        }
        else if(gem!=null)g.DrawImage(gem,r.Left+r.Width/6,r.Top+r.Height/6,r.Width*2/3,r.Height*2/3);
        using(Pen p=new Pen(hot?MuGold:MuSlot,Math.Max(1f,S)))g.DrawRectangle(p,r.Left,r.Top,r.Width-1,r.Height-1);
        // An inner dark frame sits inside the border, inset further as S grows.
        using(Pen p=new Pen(Color.FromArgb(160,0,0,0),1f))g.DrawRectangle(p,r.Left+1+(int)S,r.Top+1+(int)S,r.Width-3-(int)S*2,r.Height-3-(int)S*2);
    }
    // MU read-only panel: etched black inset on the stone
    void Inset(Graphics g,Rectangle r)
    {
        using(SolidBrush b=new SolidBrush(Color.FromArgb(150,0,0,0)))g.FillRectangle(b,r);
        using(Pen p=new Pen(Color.FromArgb(230,0,0,0),1f))
        {
            // Dark top and left edges, followed below by light bottom and right edges, make the
            // panel look sunken.
            g.DrawLine(p,r.Left,r.Top,r.Right-1,r.Top);g.DrawLine(p,r.Left,r.Top,r.Left,r.Bottom-1);
        }
        using(Pen sh=new Pen(Color.FromArgb(110,175,175,175),1f))
        {
            g.DrawLine(sh,r.Left+1,r.Bottom-1,r.Right-1,r.Bottom-1);g.DrawLine(sh,r.Right-1,r.Top+1,r.Right-1,r.Bottom-1);
        }
    }
    void MuTextRight(Graphics g,string s,string family,float px,Color c,float right,float y)
    {
        using(Font f=F(family,px,FontStyle.Regular))
            using(SolidBrush br=new SolidBrush(c),bk=new SolidBrush(Color.FromArgb(210,0,0,0)))
            using(StringFormat fs=new StringFormat(StringFormatFlags.NoWrap){Alignment=StringAlignment.Far})
            {
                // The text is right-aligned inside a fixed Px(200f) box that ends at right, with a
                // shadow 1 px down and right.
                g.DrawString(s,f,bk,new RectangleF(right-Px(200f)+1,y+1,Px(200f),f.Height+2),fs);
                g.DrawString(s,f,br,new RectangleF(right-Px(200f),y,Px(200f),f.Height+2),fs);
            }
    }

    static string NiceLabel(string l,bool shortForm)
    {
        if(l=="SNAP")return shortForm?"Snap":"Snapshot";
        // The first character is kept and the rest is lowercased, so "EXPORT" becomes "Export". l
        // must have at least one character, or Substring throws.
        return l.Substring(0,1)+l.Substring(1).ToLowerInvariant();
    }
}
