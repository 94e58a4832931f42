/*
 * Holds one Magick.NET image of the animation with a display duration defaulting to 100, and
 * disposing it disposes that image.
 */
using ImageMagick;

namespace AnimationFacile
{
    /// <summary>Une image de l'animation, avec sa durée.</summary>
    public sealed class Trame : IDisposable
    {
        public string Nom { get; init; } = "";
        public IMagickImage<byte> Image { get; init; } = null!;
        public int Duree { get; set; } = 100;
        public int Largeur => (int)Image.Width;
        public int Hauteur => (int)Image.Height;

        public void Dispose() => Image?.Dispose();
    }
}
