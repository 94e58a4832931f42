namespace AnimationFacile;

/// <summary>Les formats d'animation que l'on sait enregistrer.</summary>
public enum Format
{
    Gif,
    Png,
    Webp,
}
