/*
 * Builds and applies a custom IMGUI look for the companion windows. The first Scope calls Ensure,
 * which clones the active GUI.skin and restyles it with generated bordered textures as a fallback.
 * It then tries to load the embedded PNG artwork, and artReady records whether that succeeded.
 * Button, Slider, Header and ContentHeight each branch on artReady, so one caller layout works in
 * both modes. Every created texture is tracked so that Release can destroy them along with the
 * skin, and the next Scope rebuilds everything from scratch.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using UnityEngine;

namespace TunnelheimBuildingFix;

internal static class CanalUi
{
    /// <summary>
    /// Roles passed to ButtonCore, where 0 means a plain button: ROLE_HOVER shows the hover art
    /// even at rest, and ROLE_DANGER tints the art while the button is enabled.
    /// </summary>
    private const int ROLE_HOVER=1,ROLE_DANGER=2;
    /// <summary>
    /// Cache of decoded artwork keyed by resource name, so each PNG is read and decoded at most
    /// once until Release clears it.
    /// </summary>
    private static readonly Dictionary<string, Texture2D> art = new();
    internal static string FontName => skin != null && skin.font != null ? skin.font.name : "default";
    /// <summary>
    /// Every texture made by Texture or Art, kept so Release can destroy them.
    /// </summary>
    private static readonly List<Texture2D> textures = new();
    private static bool artReady;
    private static readonly Color Gold = new(.87f,.72f,.42f);
    private static readonly Color Text = new(.91f,.87f,.76f);
    private static GUISkin skin;
    private static GUIStyle section,muted,primary,danger,marker;

    /// <summary>
    /// Creates a 16x16 point-filtered tile with a one-pixel border in columns and rows 0 and 15.
    /// The interior gets a faint repeating grain of offset ((x*7+y*3)%5)*0.002 added to r, g and b;
    /// for example x=2, y=1 gives 17%5=2, so +0.004. Alpha stays at fill.a.
    /// </summary>
    private static Texture2D Texture(Color fill, Color border)
    {
        var result = new Texture2D(16,16,TextureFormat.RGBA32,false){name="Companion UI",hideFlags=HideFlags.HideAndDontSave,filterMode=FilterMode.Point};
        for(var x=0;x<16;x++)for(var y=0;y<16;y++){var edge=x<1||y<1||x>14||y>14;var offset=(x*7+y*3)%5*.002f;result.SetPixel(x,y,edge?border:new Color(fill.r+offset,fill.g+offset,fill.b+offset,fill.a));}
        result.Apply();textures.Add(result);return result;
    }
    /// <summary>
    /// Normal and on-normal states get the given text color, and every interactive state gets the
    /// hover background with white text.
    /// </summary>
    private static void Paint(GUIStyle s,Texture2D normal,Texture2D hover,Color color)
    {
        foreach(var state in new[]{s.normal,s.onNormal}){state.background=normal;state.textColor=color;}
        foreach(var state in new[]{s.hover,s.active,s.focused,s.onHover,s.onActive,s.onFocused}){state.background=hover;state.textColor=Color.white;}
    }
    /// <summary>
    /// Reads the manifest resource UiArt.&lt;name&gt;.png and throws if it is absent or fails to
    /// decode. Ensure catches those exceptions during the initial load, so later calls only hit the
    /// cache.
    /// </summary>
    private static Texture2D Art(string name)
    {
        if(art.TryGetValue(name,out var texture))return texture;
        var resource="TunnelheimBuildingFix.UiArt."+name+".png";
        using var input=typeof(CanalUi).Assembly.GetManifestResourceStream(resource)??throw new InvalidOperationException("Missing UI artwork "+name);
        using var bytes=new MemoryStream();input.CopyTo(bytes);
        var loaded=new Texture2D(2,2,TextureFormat.RGBA32,false){name="Companion art "+name,hideFlags=HideFlags.HideAndDontSave,filterMode=FilterMode.Bilinear,wrapMode=TextureWrapMode.Clamp};
        // ImageConversion.LoadImage is resolved by reflection with readable set to false; any
        // result other than true means the bytes did not decode, so the empty texture is destroyed
        // before throwing.
        if((System.Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule",true)!.GetMethod("LoadImage",new[]{typeof(Texture2D),typeof(byte[]),typeof(bool)})??throw new InvalidOperationException("Native PNG loader unavailable")).Invoke(null,new object[]{loaded,bytes.ToArray(),true}) is not true)
        {
            UnityEngine.Object.Destroy(loaded);throw new InvalidOperationException("Invalid UI artwork "+name);
        }
        textures.Add(loaded);art[name]=loaded;return loaded;
    }
    /// <summary>
    /// A non-null skin means setup is done, so Release must null it to force a rebuild. Working on
    /// a clone leaves the game's own GUI.skin untouched.
    /// </summary>
    private static void Ensure()
    {
        if(skin!=null)return;
        skin=UnityEngine.Object.Instantiate(GUI.skin);skin.hideFlags=HideFlags.HideAndDontSave;
        // Chooses among loaded fonts whose name contains Averia, ranking plain names 0, Bold 2 and
        // Italic 3, then preferring names that contain Regular. For example, a Regular face beats
        // a Bold one. If no match exists, the cloned skin's font is kept.
        var font=Resources.FindObjectsOfTypeAll<Font>().Where(f=>f.name.IndexOf("Averia",StringComparison.OrdinalIgnoreCase)>=0).OrderBy(f=>f.name.IndexOf("Italic",StringComparison.OrdinalIgnoreCase)>=0?3:f.name.IndexOf("Bold",StringComparison.OrdinalIgnoreCase)>=0?2:0).ThenBy(f=>f.name.IndexOf("Regular",StringComparison.OrdinalIgnoreCase)<0?1:0).FirstOrDefault();
        if(font!=null)skin.font=font;
        // Fallback textures come first so every style is usable even if the artwork below fails.
        var panel=Texture(new Color(.075f,.067f,.052f,.98f),new Color(.42f,.34f,.19f));
        var button=Texture(new Color(.2f,.16f,.105f,.99f),new Color(.43f,.35f,.2f));
        var hover=Texture(new Color(.34f,.26f,.13f),Gold);
        var red=Texture(new Color(.25f,.1f,.075f),new Color(.58f,.29f,.2f));
        var deleteHover=Texture(new Color(.39f,.15f,.09f),new Color(.85f,.44f,.25f));
        skin.window=new(skin.window){font=skin.font,fontSize=22,fontStyle=FontStyle.Bold,alignment=TextAnchor.UpperCenter,padding=new(16,16,42,14),border=new(2,2,2,2)};Paint(skin.window,panel,panel,Gold);
        skin.label=new(skin.label){font=skin.font,fontSize=15,wordWrap=true,richText=false,padding=new(2,2,3,3),margin=new(2,2,2,3)};skin.label.normal.textColor=Text;
        skin.button=new(skin.button){font=skin.font,fontSize=15,wordWrap=true,alignment=TextAnchor.MiddleCenter,padding=new(8,8,7,7),margin=new(3,3,4,4),border=new(2,2,2,2),fixedHeight=0f};Paint(skin.button,button,hover,Text);
        skin.box=new(skin.box){padding=new(8,8,6,6),border=new(2,2,2,2)};Paint(skin.box,panel,panel,Text);
        var track=Texture(new Color(.12f,.1f,.07f),new Color(.36f,.29f,.16f));
        var thumb=Texture(Gold,new Color(.95f,.84f,.57f));
        skin.horizontalSlider=new(skin.horizontalSlider){fixedHeight=8,margin=new(8,8,10,10),border=new(2,2,2,2)};Paint(skin.horizontalSlider,track,track,Text);
        skin.horizontalSliderThumb=new(skin.horizontalSliderThumb){fixedWidth=15,fixedHeight=20,overflow=new(0,0,6,6),border=new(2,2,2,2)};Paint(skin.horizontalSliderThumb,thumb,hover,Text);
        skin.verticalScrollbar=new(skin.verticalScrollbar){fixedWidth=12,border=new(1,1,1,1)};Paint(skin.verticalScrollbar,track,track,Text);
        skin.verticalScrollbarThumb=new(skin.verticalScrollbarThumb){fixedWidth=12,border=new(1,1,1,1)};Paint(skin.verticalScrollbarThumb,button,hover,Text);
        section=new(skin.label){fontSize=16,fontStyle=FontStyle.Bold,margin=new(2,2,12,5)};section.normal.textColor=Gold;
        muted=new(skin.label){fontSize=13};muted.normal.textColor=new(.73f,.71f,.64f);
        primary=new(skin.button){fontStyle=FontStyle.Bold};Paint(primary,hover,button,Gold);
        danger=new(skin.button);Paint(danger,red,deleteHover,new(1f,.81f,.7f));
        marker=new(skin.box){font=skin.font,fontSize=15,alignment=TextAnchor.MiddleCenter};Paint(marker,panel,panel,new(1f,.55f,.95f));
        // Compose the packaged authored assets over the fallback skin. All
        // assets are loaded first, so a missing or invalid one leaves the
        // fallback above in place.
        try
        {
            foreach(var name in new[]{"panel","title","track-normal","track-hover","track-disabled","thumb-normal","thumb-hover","thumb-pressed","thumb-disabled"})Art(name);
            foreach(var state in new[]{"normal","hover","pressed","disabled"})foreach(var part in new[]{"left","center","right"})Art("button-"+state+"-"+part);
            artReady=true;
            // The 76-pixel border lets the panel art stretch as a nine-slice without distorting
            // its corners.
            skin.window.padding=new RectOffset(44,44,84,64);skin.window.border=new RectOffset(76,76,76,76);Paint(skin.window,Art("panel"),Art("panel"),Gold);
            foreach(var style in new[]{skin.button,primary,danger})
            {
                style.fixedHeight=44;style.fontSize=14;style.padding=new RectOffset(8,8,4,4);
                // Backgrounds are cleared because ButtonCore draws the three-part art itself; the
                // GUI.Button it then calls only renders the text and handles clicks.
                foreach(var state in new[]{style.normal,style.hover,style.active,style.focused,style.onNormal,style.onHover,style.onActive,style.onFocused})state.background=null;
            }
            skin.horizontalSlider.fixedHeight=14;skin.horizontalSlider.margin=new RectOffset(10,10,10,12);skin.horizontalSlider.border=new RectOffset(16,16,6,6);Paint(skin.horizontalSlider,Art("track-normal"),Art("track-hover"),Text);
            skin.horizontalSliderThumb.fixedWidth=20;skin.horizontalSliderThumb.fixedHeight=26;skin.horizontalSliderThumb.overflow=new RectOffset(0,0,6,6);skin.horizontalSliderThumb.border=new RectOffset(0,0,0,0);Paint(skin.horizontalSliderThumb,Art("thumb-normal"),Art("thumb-hover"),Text);skin.horizontalSliderThumb.active.background=Art("thumb-pressed");skin.horizontalSliderThumb.onActive.background=Art("thumb-pressed");
        }
        catch(Exception ex){artReady=false;BepInEx.Logging.Logger.CreateLogSource("Companion UI").LogWarning("Artwork unavailable; using readable fallback: "+ex.Message);}
    }
    /// <summary>
    /// Saves the caller's skin and the three GUI colors, installs this skin with white tints, and
    /// restores all four on Dispose. It belongs in a using block around the OnGUI drawing.
    /// </summary>
    internal sealed class Scope:IDisposable
    {
        private readonly GUISkin previous;private readonly Color color,background,content;
        internal Scope(){previous=GUI.skin;color=GUI.color;background=GUI.backgroundColor;content=GUI.contentColor;Ensure();GUI.skin=skin;var opaque=Color.white;GUI.contentColor=opaque;GUI.backgroundColor=opaque;GUI.color=opaque;}
        public void Dispose(){GUI.skin=previous;GUI.color=color;GUI.backgroundColor=background;GUI.contentColor=content;}
    }
    internal static void Section(string text)=>GUILayout.Label(text,section);
    internal static void Hint(string text)=>GUILayout.Label(text,muted);
    /// <summary>
    /// Reserves footer space that depends on the art mode and the active flag, with a floor of 80.
    /// For example, with art and active, a height of 700 gives 400, while a height of 350 gives 50,
    /// which is raised to 80.
    /// </summary>
    internal static float ContentHeight(float height, bool active) { var footer = artReady ? (active ? 300f : 260f) : (active ? 225f : 155f); return Math.Max(80f, height - footer); }
    /// <summary>
    /// Draws only on Repaint. The title art fits a rect inset 76 pixels per side, so a width of 600
    /// gives 448. This needs skin from an open Scope for the fallback label.
    /// </summary>
    internal static void Header(float width) { if(Event.current.type==EventType.Repaint){var rect=new Rect(76f,21f,width-152f,42f);if(artReady)GUI.DrawTexture(rect,Art("title"),ScaleMode.ScaleToFit,true);else GUI.Label(new(16f,5f,width-32f,34f),"Tunnelheim Companion",new GUIStyle(skin.label){fontSize=22,alignment=TextAnchor.MiddleCenter});} }
    internal static bool Button(string text,params GUILayoutOption[] options)=>ButtonCore(text,skin.button,0,options);
    /// <summary>
    /// Without art, this is an ordinary layout button. With art, it reserves a layout rect, draws
    /// the state images on Repaint, then lays an unstyled GUI.Button over the same rect for text
    /// and clicks.
    /// </summary>
    private static bool ButtonCore(string text,GUIStyle style,int role,params GUILayoutOption[] options)
    {
        if(!artReady)return GUILayout.Button(text,style,options);
        var content=new GUIContent(text);var rect=GUILayoutUtility.GetRect(content,style,options);
        var hovering=GUI.enabled&&rect.Contains(Event.current.mousePosition);
        // The checks run in order: disabled, then pressed (hovering with the left mouse button
        // held), then hover, then normal. An enabled, unhovered ROLE_HOVER button resolves to
        // hover.
        var image=!GUI.enabled?"disabled":hovering&&Input.GetMouseButton(0)?"pressed":hovering||role==ROLE_HOVER?"hover":"normal";
        if(Event.current.type==EventType.Repaint)
        {
            var color=GUI.color;
            try
            {
                // Danger tints the shared button art terracotta while enabled.
                if(role==ROLE_DANGER&&GUI.enabled)GUI.color=new Color(1f,.63f,.52f,1f);
                GUI.DrawTexture(rect,Art("button-"+image+"-center"),ScaleMode.StretchToFill,true);
                // Draw the ends once at their authored native width on wide
                // buttons; the stretched center fills the rest.
                if(rect.width>=180f)
                {
                    // End caps are at most 44 pixels tall and vertically centered; a 44-pixel
                    // button puts them at rect.y.
                    var left=Art("button-"+image+"-left");var right=Art("button-"+image+"-right");var endHeight=Math.Min(44f,rect.height);var endY=rect.y+(rect.height-endHeight)*.5f;
                    GUI.DrawTexture(new(rect.x,endY,left.width,endHeight),left,ScaleMode.ScaleToFit,true);GUI.DrawTexture(new(rect.xMax-right.width,endY,right.width,endHeight),right,ScaleMode.ScaleToFit,true);
                }
            }
            finally{GUI.color=color;}
        }
        // Wide buttons pad the text 36 pixels to clear the end caps, and narrow ones use 6.
        var contentStyle=new GUIStyle(style){padding=rect.width>=180f?new RectOffset(36,36,4,4):new RectOffset(6,6,4,4)};
        return GUI.Button(rect,content,contentStyle);
    }
    internal static float Slider(float value,float min,float max,params GUILayoutOption[] options)
    {
        // Enabled sliders, or any slider without art, use the skin styles unchanged. Disabled ones
        // with art get copies repainted with the disabled images, so the shared styles are not
        // altered.
        if(!artReady||GUI.enabled)return GUILayout.HorizontalSlider(value,min,max,options);
        var track=new GUIStyle(skin.horizontalSlider);var thumb=new GUIStyle(skin.horizontalSliderThumb);
        Paint(track,Art("track-disabled"),Art("track-disabled"),Text);Paint(thumb,Art("thumb-disabled"),Art("thumb-disabled"),Text);
        return GUILayout.HorizontalSlider(value,min,max,track,thumb,options);
    }
    internal static bool Primary(string text)=>ButtonCore(text,primary,ROLE_HOVER);
    internal static bool Danger(string text)=>ButtonCore(text,danger,ROLE_DANGER);
    internal static void Marker(Rect rect,string text)=>GUI.Label(rect,text,marker);
    /// <summary>
    /// Tears everything down so the next Scope calls Ensure again, which reloads the font, textures
    /// and artwork.
    /// </summary>
    internal static void Release()
    {
        foreach(var texture in textures)if(texture!=null)UnityEngine.Object.Destroy(texture);
        textures.Clear();art.Clear();artReady=false;
        if(skin!=null)UnityEngine.Object.Destroy(skin);
        skin=null;marker=danger=primary=muted=section=null;
    }
}
