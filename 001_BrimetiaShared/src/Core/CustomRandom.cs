namespace Brimetia.Shared.Core;

/// <summary>Tirage partagé des données de jeu.</summary>
public static class CustomRandom
{
    /// <summary>Un entier de <paramref name="min"/> à <paramref name="max"/>, bornes comprises.</summary>
    public static int NextInt(int min, int max) => Random.Shared.Next(min, max + 1);
}
