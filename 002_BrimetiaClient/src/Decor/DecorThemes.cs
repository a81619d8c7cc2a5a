/*
 * Defines the decor of one theme and holds the named themes and ambiances built from five sprite
 * sheets. A DecorTheme gives a tileset sheet, a props sheet, tile coordinates for floor, sides,
 * bottom, corners and face rows, and three lists of props paired with integer weights, plus
 * density values and an optional threshold prop. DecorThemes builds each DecorProp through small
 * helpers, so coordinates are written either in 8-pixel grid units or in raw pixels. All holds a
 * single theme, deep-caves; Ambiances holds six entries that reuse shared static prop lists. Those
 * lists are declared above Ambiances, so they are already set when its initializer runs.
 */
namespace Brimetia.Client.Decor;

/// <summary>Le décor d'un thème : planches, tuiles et accessoires pondérés.</summary>
public sealed record DecorTheme (string Tileset, string Props,
    ((int X, int Y), int)[] Floor,
    (int X, int Y) SideR, (int X, int Y) SideL,
    (int X, int Y)[] Bottom,
    (int X, int Y) CornerUR, (int X, int Y) CornerUL,
    (int, int)[][] Face, (int, int)[] FaceEndL, (int, int)[] FaceEndR,
    (DecorProp, int)[] Small, (DecorProp, int)[] Medium, (DecorProp, int)[] Tall,
    double Density = 0.18, double Sprinkle = 0.015,
    DecorProp? Threshold = null);

/// <summary>Les thèmes et les ambiances de décor, tirés de cinq planches :
/// deux de caves, deux des orcs et une sombre.</summary>
public static class DecorThemes
{
    /// <summary>
    /// These keys are the sheet argument of every DecorProp and the Tileset and Props of the theme,
    /// and all five are listed in Sheets.
    /// </summary>
    public const string CavesTiles = "caves-tileset";
    public const string CavesProps = "caves-props";
    public const string OrcProps = "orc-props";
    /// <summary>
    /// OrcFire is used by only one prop, a 16 by 24 region at the sheet origin in the camp-ork
    /// ambiance.
    /// </summary>
    public const string OrcFire = "orc-fire";
    public const string GloomProps = "gloom-props";

    /// <summary>
    /// Grid size in pixels that Tl multiplies every coordinate by; C, O and G ignore it.
    /// </summary>
    const int T = 8;
    /// <summary>
    /// Converts every argument from grid units to pixels, so Tl(CavesProps, 1, 0, 1, 4, 3) becomes
    /// x 8, y 0, w 8, h 32 and up 24, the same as writing C(8, 0, 8, 32, 24).
    /// </summary>
    static DecorProp Tl(string sheet, int x, int y, int w, int h, int up)
        => new(sheet, x * T, y * T, w * T, h * T, up * T);
    /// <summary>
    /// C, O and G fix the sheet and take pixel coordinates as written, with up defaulting to 0,
    /// which suits props that are not aligned to the 8-pixel grid.
    /// </summary>
    static DecorProp C(int x, int y, int w, int h, int up = 0)
        => new(CavesProps, x, y, w, h, up);
    static DecorProp O(int x, int y, int w, int h, int up = 0)
        => new(OrcProps, x, y, w, h, up);
    static DecorProp G(int x, int y, int w, int h, int up = 0)
        => new(GloomProps, x, y, w, h, up);

    // Toutes les planches utilisées par les thèmes et les ambiances.
    public static readonly string[] Sheets =
    [
        CavesTiles, CavesProps,
        OrcProps, OrcFire, GloomProps,
    ];

    /// <summary>La pique à crâne posée au seuil des caves profondes.</summary>
    static readonly DecorProp SkullPike = C(41, 82, 7, 20, 12);

    /// <summary>Les thèmes, par nom.</summary>
    public static readonly IReadOnlyDictionary<string, DecorTheme> All =
        new Dictionary<string, DecorTheme>
        {
            ["deep-caves"] = new(CavesTiles, CavesProps,
                [((9, 30), 83), ((10, 30), 3), ((11, 30), 3), ((12, 30), 3), ((13, 30), 3)],
                (1, 4), (7, 4),
                [(2, 6), (3, 6), (4, 6), (5, 6)],
                (1, 6), (7, 6),
                [[(2, 1), (3, 1), (4, 1), (5, 1)],
                 [(2, 2), (3, 2), (4, 2), (5, 2)],
                 [(2, 3), (3, 3), (4, 3), (5, 3)]],
                [(1, 1), (1, 2), (1, 3)],
                [(7, 1), (7, 2), (7, 3)],
                [(Tl(CavesProps, 12, 12, 1, 1, 0), 4),
                 (Tl(CavesProps, 14, 12, 1, 1, 0), 4),
                 (Tl(CavesProps, 3, 9, 1, 1, 0), 3),
                 (C(128, 141, 8, 9, 0), 2),
                 (C(144, 141, 8, 9, 0), 2),
                 (C(160, 141, 8, 9, 0), 2)],
                [(Tl(CavesProps, 1, 7, 1, 2, 1), 3),
                 (Tl(CavesProps, 3, 7, 1, 2, 1), 3),
                 (Tl(CavesProps, 5, 7, 1, 2, 1), 3),
                 (Tl(CavesProps, 9, 11, 2, 2, 0), 3),
                 (Tl(CavesProps, 1, 10, 1, 3, 2), 2),
                 (C(93, 134, 9, 16, 8), 2),
                 (C(109, 134, 9, 16, 8), 2)],
                [(Tl(CavesProps, 1, 0, 1, 4, 3), 2),
                 (Tl(CavesProps, 3, 0, 1, 4, 3), 2),
                 (Tl(CavesProps, 11, 0, 1, 4, 3), 2),
                 (Tl(CavesProps, 13, 0, 1, 4, 3), 2)],
                Threshold: SkullPike),
        };

    // Lots d'accessoires partagés entre les ambiances.
    static readonly (DecorProp, int)[] Bones =
        [(C(73, 91, 15, 11, 0), 3), (C(97, 98, 7, 4, 0), 4),
         (C(113, 98, 7, 4, 0), 4)];
    /// <summary>
    /// Blood pairs two props with weights 1 and 3, so within this list the second carries three
    /// times the weight of the first.
    /// </summary>
    static readonly (DecorProp, int)[] Blood =
        [(C(10, 107, 19, 18, 0), 1), (C(37, 107, 14, 16, 0), 3)];
    /// <summary>
    /// The three pikes share the same size class as SkullPike, 7 or 8 wide and 19 or 20 tall, with
    /// up 11 or 12 matching their height.
    /// </summary>
    static readonly (DecorProp, int)[] Pikes =
        [(C(8, 83, 8, 19, 11), 1), (C(25, 82, 7, 20, 12), 1),
         (C(56, 83, 8, 19, 11), 1)];
    /// <summary>
    /// The three big crystals sit on one row at y 129, 24 pixels apart in x, each 14 by 21 with up
    /// 13.
    /// </summary>
    static readonly (DecorProp, int)[] BigCrystals =
        [(C(9, 129, 14, 21, 13), 1), (C(33, 129, 14, 21, 13), 1),
         (C(57, 129, 14, 21, 13), 1)];
    /// <summary>
    /// Two of these crystals, at x 93 and 109, are the same regions that deep-caves lists in its
    /// Medium set, where their weight is 2 instead of 1.
    /// </summary>
    static readonly (DecorProp, int)[] Crystals =
        [(C(76, 134, 9, 16, 8), 1), (C(93, 134, 9, 16, 8), 1),
         (C(109, 134, 9, 16, 8), 1)];
    /// <summary>
    /// These are the same three regions that deep-caves puts in its Small set with weight 2; here
    /// each has weight 1, and nid-ork spreads this list together with Crystals into one six-entry
    /// list.
    /// </summary>
    static readonly (DecorProp, int)[] SmallCrystals =
        [(C(128, 141, 8, 9, 0), 1), (C(144, 141, 8, 9, 0), 1),
         (C(160, 141, 8, 9, 0), 1)];
    /// <summary>
    /// Rugs is shared by camp-ork and nid-ork; the four larger rugs weigh 2 and the two 10 by 10
    /// rugs weigh 3, and all have up 0.
    /// </summary>
    static readonly (DecorProp, int)[] Rugs =
        [(O(81, 81, 14, 14, 0), 2), (O(97, 82, 15, 14, 0), 2),
         (O(43, 83, 10, 10, 0), 3), (O(59, 83, 10, 10, 0), 3),
         (O(81, 97, 14, 14, 0), 2), (O(97, 98, 15, 14, 0), 2)];

    /// <summary>Les ambiances, par nom : le charnier, le camp et le nid
    /// des orcs, les grottes à cristaux, l'éboulis et les elfes.</summary>
    public static readonly IReadOnlyDictionary<string, DecorAmbiance> Ambiances =
        new Dictionary<string, DecorAmbiance>
        {
            ["charnier"] = new("charnier",
            [
                new(Bones, 3.0, DecorSpot.Any, 4, 2),
                new(Blood, 0.25, DecorSpot.Any, 1, 2),
                new(Pikes, 0.8, DecorSpot.Open, 2, 2),
            ]),
            ["camp-ork"] = new("camp ork",
            [
                new(Rugs, 2.0, DecorSpot.Any, 4, 2),
                new([(O(13, 156, 21, 33, 25), 2), (O(45, 156, 30, 33, 25), 1),
                     (O(86, 156, 21, 33, 25), 2)],
                    0.8, DecorSpot.AgainstWall, 2, 2),
                new([(O(10, 204, 20, 25, 17), 2), (O(40, 204, 24, 25, 17), 2),
                     (O(43, 275, 18, 26, 18), 1), (O(11, 235, 26, 34, 26), 1)],
                    1.0, DecorSpot.Open, 3, 2),
                new([(new DecorProp(OrcFire, 0, 0, 16, 24, 14), 1)],
                    0.5, DecorSpot.Wide, 2, 3),
            ]),
            ["nid-ork"] = new("nid ork",
            [
                new(Rugs, 1.5, DecorSpot.Any, 3, 2),
                new([(O(19, 11, 13, 10, 0), 1), (O(40, 11, 13, 10, 0), 1),
                     (O(67, 8, 10, 12, 0), 1)],
                    0.8, DecorSpot.AgainstWall, 2, 2),
                new([.. SmallCrystals, .. Crystals],
                    1.5, DecorSpot.Any, 3, 2),
            ]),
            ["cristaux"] = new("cristaux",
            [
                new(BigCrystals, 0.8, DecorSpot.Open, 3, 2),
                new(Crystals, 0.9, DecorSpot.Any, 2, 2),
                new(SmallCrystals, 1.2, DecorSpot.Any, 2, 2),
            ]),
            ["eboulis"] = new("éboulis",
            [
                new([(C(11, 35, 11, 19, 11), 2), (C(57, 35, 14, 19, 11), 2),
                     (C(35, 40, 9, 14, 6), 2)], 1.5, DecorSpot.Open, 3, 2),
                new([(C(25, 59, 7, 11, 3), 2), (C(41, 61, 6, 9, 2), 2),
                     (C(9, 72, 6, 7, 0), 2), (C(25, 75, 5, 3, 0), 2)],
                    2.4, DecorSpot.Any, 4, 2),
            ]),
            ["elfes"] = new("elfes",
            [
                new([(G(787, 90, 24, 30, 18), 1),
                     (G(818, 84, 24, 36, 22), 1)],
                    0.6, DecorSpot.Wide, 2, 2),
                new([(G(48, 172, 8, 19, 10), 2),
                     (G(65, 172, 11, 19, 10), 2),
                     (G(89, 165, 15, 26, 16), 1)],
                    1.2, DecorSpot.Open, 3, 2),
                new([(G(904, 101, 14, 19, 8), 1),
                     (G(876, 102, 14, 18, 8), 1),
                     (G(853, 97, 16, 23, 10), 1)],
                    0.8, DecorSpot.Any, 2, 2),
            ]),
        };
}
