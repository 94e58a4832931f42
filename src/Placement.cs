namespace AnimationFacile;

/// <summary>Ce qui arrive à une image qui n'a pas la taille de l'animation (dans l'ordre de la liste de la fenêtre).</summary>
public enum Placement
{
    Ajuster,
    Remplir,
    Etirer,
    Centrer,
}
