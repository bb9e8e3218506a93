// Stand-in for the Davinci image loader: downloads an image (http or a file), decodes it and shows it as the target Image's sprite.
using System;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;

public partial class Davinci
{
    string url;
    float fadeTime;
    Image target;

    public static Davinci get() => new Davinci();
    public Davinci load(string url) { this.url = url; return this; }
    public Davinci setFadeTime(float fadeTime) { this.fadeTime = fadeTime; return this; }
    public Davinci into(Image image) { target = image; return this; }

    /// <summary>Starts the download; when it is decoded the target's sprite is set. A failure is logged and leaves the target as it was.</summary>
    public void start() => _ = Run();

    async Task Run()
    {
        try
        {
            var bytes = await Download.Bytes(url);
            var texture = new Texture2D(2, 2);
            if (!texture.LoadImage(bytes)) throw new FormatException("not an image");
            if (target != null) target.sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f));
        }
        catch (Exception e) { Debug.LogWarning("Davinci: could not load " + url + ": " + e.Message); }
    }
}
