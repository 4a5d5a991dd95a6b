/*
 * Holds the shapes that carry real path data, the helper that turns any path string into a frozen
 * geometry, and the by-name lookup for symbols. Each getter caches GenerateGeometry's result in
 * its field on first read. GetPathByKey builds a sorted key-to-geometry table once, under a lock,
 * by reading the getters listed in InitialisePathDict, then looks the requested key up in it. The
 * Load, New, Save, volume, info, metronome and gear icons have no key and are read only through
 * their properties, while MIDI has two keys.
 */
namespace DRWPF.ControlLibrary
{
  using System.Collections.Generic;
  using System.Windows.Media;
  using DRWPF.SydeRio;

  public abstract partial class PAC_Base
  {
    #region PathData

    /// <summary>
    /// normal drop glissando
    /// </summary>
    public static Geometry PathData_DropLine
    {
      // The path spans about 2416 by 3000 units and has no fixed size, so whatever draws it, for
      // example a Path with Stretch set, decides how large it appears.
      get
      {
        // The is null test cannot be redirected by an overloaded == operator. A null field means
        // this geometry has not been built yet.
        if (_PathData_DropLine is null)
          _PathData_DropLine = GenerateGeometry("M 1710.4959 0 L 1710.4959 1703.5866 L 975.6141 1703.5866 L 972.49599 1112.4212 L 0 2069.7519 L 982.55898 3000.0117 L 979.40544 2409.4487 L 1926.6731 2409.4487 L 2416.3935 2409.4487 L 2416.3935 0 z");
        // Returns the cached frozen instance; every caller shares it, so none gets a private copy.
        return _PathData_DropLine;
      }
    }

    /// <summary>
    /// Drop glissando on spot / no movement
    /// </summary>
    public static Geometry PathData_DoNotDropLine
    {
      // Two closed figures, the second nested inside the first. The path mini-language fills with
      // EvenOdd unless the string starts with F1, so the inner figure is left as a hole in the
      // outer one.
      get
      {
        if (_PathData_DoNotDropLine is null)
          _PathData_DoNotDropLine = GenerateGeometry("M 937.9843 0 C 515.23231 0 167.2441 318.57872 172.45276 711.53146 L 178.47639 1153.6299 L 62.539373 1153.6299 C 27.885828 1153.6299 0 1183.2519 0 1220.0314 L 0 2433.6495 C 0 2470.3936 27.885828 2500.0156 62.539373 2500.0156 L 1813.4292 2500.0156 C 1848.0828 2500.0156 1875.9686 2470.3936 1875.9686 2433.6495 L 1875.9686 1220.0314 C 1875.9686 1183.2519 1848.0828 1153.6299 1813.4292 1153.6299 L 1701.1418 1153.6299 L 1703.5513 711.53146 C 1703.5513 363.15353 1360.7717 0 937.9843 0 z M 937.9843 253.80707 C 1208.5867 253.80707 1427.882 486.24801 1427.882 709.19288 L 1425.3662 1153.6299 L 454.00396 1153.6299 L 448.1575 709.19288 C 444.82679 457.72439 667.41736 253.80707 937.9843 253.80707 z");
        return _PathData_DoNotDropLine;
      }
    }

    public static Geometry PathData_Load
    {
      get
      {
        // Load, like New, Save and the volume icons below, has no key in InitialisePathDict.
        // GetPathByKey("Load") returns null, and only this property reaches it.
        if (_PathData_Load is null)
          _PathData_Load = GenerateGeometry("M 113.1 16.6 L 63.4 16.6 L 57.4 4.6 C 56 1.8 53.1 0 49.9 0 L 8.3 0 C 3.7 0 0 3.7 0 8.3 L 0 91.7 C 0 96.3 3.7 100 8.3 100 L 113.1 100 C 117.7 100 121.5 96.3 121.5 91.7 L 121.5 25 C 121.5 20.4 117.7 16.6 113.1 16.6 z");
        return _PathData_Load;
      }
    }

    /// <summary>
    /// The New icon spans about 23.5 by 30.2 units, far smaller than Save's 100-unit square, so New
    /// and Save drawn side by side need separate scaling to match.
    /// </summary>
    public static Geometry PathData_New
    {
      get
      {
        // The second figure lies wholly inside the first, so with EvenOdd filling only the band
        // between the two outlines is filled.
        if (_PathData_New is null)
          _PathData_New = GenerateGeometry("M 0 28.807 L 0 18.673 L 0 8.539 L 4.322 4.287 L 8.681 0.035 C 11.125 0.035 19.488 0.035 21.968 0.035 C 22.889 0.956 22.535 0.602 23.492 1.559 L 23.492 28.913 C 22.712 29.692 23.208 29.267 22.251 30.188 C 18.602 30.188 5.066 30.188 1.381 30.188 L 0 28.807 z M 21.011 3.118 L 9.000 3.118 L 9.000 9.141 L 3.011 9.141 L 3.011 27.141 L 21.011 27.141 L 21.011 3.118 z");
        return _PathData_New;
      }
    }

    public static Geometry PathData_Save
    {
      get
      {
        // The later figures all lie inside the first outline. Under EvenOdd filling each enclosing
        // outline toggles the fill, so a region is filled or empty according to how many outlines
        // surround it.
        if (_PathData_Save is null)
          _PathData_Save = GenerateGeometry("M 3.9 0 C 1.7 0 0 1.7 0 3.9 L 0 96 C 0 98.2 1.7 100 3.9 100 L 96 100 C 98.2 100 99.9 98.2 99.9 96 L 99.9 14.5 L 87.9 0 L 75.1 0 L 75.1 8 L 75.2 8 L 75.2 13.4 L 75.2 24.7 L 75.2 32.2 C 75.2 35.2 72.8 37.8 69.7 37.8 L 30.2 37.8 C 27.2 37.8 24.7 35.2 24.7 32.2 L 24.7 24.7 L 24.7 13.4 L 24.7 9.6 L 24.7 8 L 24.7 0 z M 56.3 5.7 L 56.3 32.4 L 67.4 32.4 L 67.4 5.7 z M 21.1 54.2 L 78.8 54.2 C 81.8 54.2 84.2 56.6 84.2 59.7 L 84.2 68.3 L 84.2 86.7 L 84.2 93.8 L 78.8 93.8 L 21.1 93.8 L 15.6 93.8 L 15.6 86.7 L 15.6 68.3 L 15.6 59.7 C 15.6 56.6 18.1 54.2 21.1 54.2 z M 18.5 63.9 L 18.5 69.6 L 81.9 69.6 L 81.9 63.9 z M 18.3 79.1 L 18.3 84.8 L 81.7 84.8 L 81.7 79.1 z");
        return _PathData_Save;
      }
    }

    public static Geometry PathData_Vol_Mute
    {
      get
      {
        // Like the other volume icons, the path ends with a move to 114.3,100 followed by no
        // drawing segments, which adds nothing to stroke or fill.
        if (_PathData_Vol_Mute is null)
          _PathData_Vol_Mute = GenerateGeometry("M 54.9 0 C 54.2 0.1 53.2 0.6 52.1 1.8 C 43.7 10.4 35.2 19 26.8 27.7 L 2.6 27.7 C 1.2 27.7 0 29.5 0 31.7 L 0 67.5 C 0 69.7 1.2 71.5 2.6 71.5 L 13.2 71.5 L 27.3 57.4 L 58.6 26.1 C 58.6 19.8 58.6 13.5 58.6 7.1 C 58.6 7.1 58.3 0.1 55.3 0 C 55.2 0 55 0 54.9 0 z M 85.3 4.8 C 84.3 4.9 82.8 5.7 81.4 7.1 L 5.7 82.9 C 3.8 84.7 2.9 86.8 3.6 87.5 L 7.7 91.5 C 8.4 92.2 10.4 91.3 12.3 89.5 L 88 13.7 C 89.8 11.9 90.8 9.8 90.1 9.1 L 86 5.1 C 85.8 4.9 85.6 4.8 85.3 4.8 z M 58.6 47.1 L 30 75.6 C 37.4 83.1 44.7 90.7 52.1 98.2 C 58.1 104.3 58.6 92.9 58.6 92.9 C 58.5 77.3 58.5 62.2 58.6 47.1 z M 114.3 100");
        return _PathData_Vol_Mute;
      }
    }

    public static Geometry PathData_Vol_Low
    {
      get
      {
        // Vol_Low is a single closed figure with no arcs beside it. Its trailing move to 114.3,100
        // is closed with z, unlike the other three.
        if (_PathData_Vol_Low is null)
          _PathData_Vol_Low = GenerateGeometry("M 55.3 0 C 54.4 0 53.4 0.4 52.1 1.8 C 43.7 10.4 35.2 19 26.8 27.7 L 2.6 27.7 C 1.2 27.7 0 29.5 0 31.7 L 0 67.5 C 0 69.7 1.2 71.5 2.6 71.5 L 26.1 71.5 C 34.7 80.4 43.4 89.3 52.1 98.2 C 58.1 104.3 58.6 92.9 58.6 92.9 C 58.3 63.7 58.6 36.3 58.6 7.1 C 58.6 7.1 58.3 0.1 55.3 0 z M 114.3 100 z");
        return _PathData_Vol_Low;
      }
    }

    public static Geometry PathData_Vol_Med
    {
      get
      {
        // Vol_Med and Vol_High start with the same first figure text. Med adds one closed figure
        // starting at 73.2,15.3, and High adds that same figure plus a further one starting at
        // 86.7,0, so the levels differ only in those added figures.
        if (_PathData_Vol_Med is null)
          _PathData_Vol_Med = GenerateGeometry("M 54.9 0 C 54.2 0.1 53.2 0.6 52.1 1.8 C 43.7 10.4 35.2 19 26.8 27.7 L 2.6 27.7 C 1.2 27.7 0 29.5 0 31.7 L 0 67.5 C 0 69.7 1.2 71.5 2.6 71.5 L 26.1 71.5 C 34.7 80.4 43.4 89.3 52.1 98.2 C 58.1 104.3 58.6 92.9 58.6 92.9 C 58.3 63.7 58.6 36.2 58.6 7.1 C 58.6 7.1 58.3 0.1 55.3 0 C 55.2 0 55 0 54.9 0 z M 73.2 15.3 C 73.2 19.4 73.2 23.4 73.2 27.4 C 79.6 32.9 83.7 40.9 83.7 50 C 83.7 58.9 79.7 66.8 73.5 72.2 C 73.5 76.4 73.6 80.6 73.6 84.6 C 84.8 77.3 92.3 64.5 92.3 50.1 C 92.3 35.5 84.6 22.6 73.2 15.3 z M 114.3 100");
        return _PathData_Vol_Med;
      }
    }

    public static Geometry PathData_Vol_High
    {
      get
      {
        // Vol_High's outer arc reaches x 114.2, almost the 114.3 of the trailing move, so of the
        // four volume icons only this one has drawn content across nearly the full width.
        if (_PathData_Vol_High is null)
          _PathData_Vol_High = GenerateGeometry("M 54.9 0 C 54.2 0.1 53.2 0.6 52.1 1.8 C 43.7 10.4 35.2 19 26.8 27.7 L 2.6 27.7 C 1.2 27.7 0 29.5 0 31.7 L 0 67.5 C 0 69.7 1.2 71.5 2.6 71.5 L 26.1 71.5 C 34.7 80.4 43.4 89.3 52.1 98.2 C 58.1 104.3 58.6 92.9 58.6 92.9 C 58.3 63.7 58.6 36.2 58.6 7.1 C 58.6 7.1 58.3 0.1 55.3 0 C 55.2 0 55 0 54.9 0 z M 86.7 0 L 86.7 10.3 C 98.4 19.6 105.9 34 105.9 50.2 C 105.9 66.1 98.6 80.3 87.2 89.7 L 87.3 100 C 103.5 89.3 114.2 71 114.2 50.2 C 114.2 29.1 103.2 10.5 86.7 0 z M 73.2 15.3 C 73.2 19.4 73.2 23.4 73.2 27.4 C 79.6 32.9 83.7 40.9 83.7 50 C 83.7 58.9 79.7 66.8 73.5 72.2 C 73.5 76.4 73.6 80.6 73.6 84.6 C 84.8 77.3 92.3 64.5 92.3 50.1 C 92.3 35.5 84.6 22.6 73.2 15.3 z M 114.3 100");
        return _PathData_Vol_High;
      }
    }

    /// <summary>
    /// Info icon
    /// </summary>
    public static Geometry PathData_InfoIcon
    {
      get
      {
        // Coordinates use two decimals and span about 108.8 units each way. The first two figures
        // are concentric outlines, which EvenOdd filling turns into a ring, and the last two are
        // filled shapes inside it.
        if (_PathData_InfoIcon is null)
          _PathData_InfoIcon = GenerateGeometry("M 54.38 0.10 C 24.41 0.10 0 24.51 0 54.46 C 0 84.43 24.41 108.81 54.38 108.81 C 84.36 108.81 108.77 84.43 108.77 54.46 C 108.77 24.51 84.36 0.10 54.38 0.10 z M 54.38 10.09 C 78.94 10.09 98.78 29.90 98.78 54.46 C 98.78 79.01 78.94 98.82 54.38 98.82 C 29.79 98.82 9.99 79.01 9.99 54.46 C 9.99 29.90 29.79 10.09 54.38 10.09 z M 54.99 18.07 C 52.65 18.07 50.66 18.88 49.00 20.55 C 47.33 22.21 46.52 24.20 46.52 26.53 C 46.52 28.87 47.33 30.89 49.00 32.56 C 50.66 34.19 52.65 35.04 54.99 35.04 C 57.33 35.04 59.35 34.19 61.01 32.56 C 62.64 30.89 63.49 28.87 63.49 26.53 C 63.49 24.20 62.64 22.21 61.01 20.55 C 59.35 18.88 57.33 18.07 54.99 18.07 z M 39.43 42.34 L 39.43 54.35 L 47.44 54.35 L 47.44 92.05 L 62.25 92.05 L 62.25 42.34 L 39.43 42.34 z");
        return _PathData_InfoIcon;
      }
    }

    public static Geometry PathData_Metronome
    {
      get
      {
        // One control point sits at x -2.1. Control points steer a curve without having to lie on
        // it, so the drawn outline need not reach that far left.
        if (_PathData_Metronome is null)
          _PathData_Metronome = GenerateGeometry("M 37.7 0 C 33 0 29.6 2.2 27.1 5.5 C 27.7 6.5 28.2 7.7 28.7 9.1 L 30.6 15.2 C 32.7 11.3 35.8 8.5 40.4 8.5 L 63.1 8.5 C 69.7 8.5 73.3 14.3 75 21 C 79 36.6 81.9 47.5 91.7 81.1 C 94.4 91.8 90.5 95.6 79.7 95.6 L 54.1 95.6 C 54.1 95.2 54 94.7 53.8 94.3 L 49.1 81 L 58 81 C 60.2 81 62 80.3 62 79.5 C 62 78.6 60.2 78 58 78 L 48.1 78 L 43.8 65.9 C 44 65.9 44.1 65.9 44.2 65.9 L 58 65.9 C 60.2 65.9 62 65.2 62 64.4 C 62 63.6 60.2 62.9 58 62.9 L 44.2 62.9 C 43.7 62.9 43.2 62.9 42.8 63 L 41.1 57.9 L 45.9 56.1 C 46.9 55.7 47.1 53.7 46.4 51.6 L 46.1 50.8 L 58 50.8 C 60.2 50.8 62 50.2 62 49.3 C 62 48.5 60.2 47.8 58 47.8 L 44.9 47.8 L 44.4 46.5 C 43.6 44.4 42.2 43 41.1 43.4 L 36.6 45.2 L 22.1 4.2 C 21.4 2.1 19.7 0.8 18.3 1.3 L 16.9 1.8 C 15.5 2.3 14.9 4.4 15.7 6.5 L 30.1 47.5 L 25.3 49.4 C 24.3 49.8 24 51.8 24.8 53.9 L 26.8 59 C 27.6 61.1 29 62.5 30.1 62.1 L 34.6 60.4 L 41.1 78.6 C 40.5 78.8 40.2 79.1 40.2 79.5 C 40.2 80 40.8 80.4 41.8 80.6 L 47 95.6 L 22.6 95.6 C 12.5 95.6 7.8 91.4 10.7 81.1 C 16.5 59.9 20.1 48.7 23.1 39.5 L 19.2 27.4 C 15.3 41.2 10.9 54.3 0.4 86.9 C -2.1 94.8 7.1 101.9 15.4 101.9 L 87 101.9 C 95.3 101.9 103.9 94.8 102 86.9 C 89.7 46.7 86.1 33.6 81.1 15 C 79 6.9 74.4 0 66.1 0 L 37.7 0 z M 44.2 17.7 C 42 17.7 40.2 18.4 40.2 19.2 C 40.2 20 42 20.7 44.2 20.7 L 58 20.7 C 60.2 20.7 62 20 62 19.2 C 62 18.4 60.2 17.7 58 17.7 L 44.2 17.7 z M 44.2 32.8 C 42 32.8 40.2 33.4 40.2 34.3 C 40.2 35.1 42 35.8 44.2 35.8 L 58 35.8 C 60.2 35.8 62 35.1 62 34.3 C 62 33.4 60.2 32.8 58 32.8 L 44.2 32.8 z");
        return _PathData_Metronome;
      }
    }

    /// <summary>
    /// One toothed outline made of straight segments, followed by a circular hole, spanning about
    /// 242 by 240 units.
    /// </summary>
    public static Geometry PathData_OptionsGear
    {
      get
      {
        // The runs of extra spaces between commands cause no problem: Geometry.Parse treats any
        // whitespace run as a single separator.
        if (_PathData_OptionsGear is null)
          _PathData_OptionsGear = GenerateGeometry("M 118.1 0.0   L 99.7 38.7   L 82.9 45.3   L 43.0 28.5   L 23.4 48.5   L 43.7 86.0   L 37.9 105.2   L 0 125.1   L 3.5 152.9   L 45.7 161.5   L 56.3 177.1   L 48.5 219.7   L 72.7 233.1   L 106.4 205.7   L 125.9 207.3   L 153.7 239.7   L 177.9 229.9   L 178.3 186.1   L 189.6 173.2   L 233.8 170.5   L 242.0 145.4   L 207.2 118.5   L 204.5 98.9   L 229.6 65.3   L 214.7 42.6   L 173.2 52.7   L 155.6 42.6   L 144.7 1.1   L 118.1 0.0   z  M 121.0 85.6   C 139.9 85.6 155.2 100.9 155.2 119.9   C 155.2 138.7 139.9 154.1 121.0 154.1   C 102.1 154.1 86.8 138.7 86.8 119.9   C 86.8 100.9 102.1 85.6 121.0 85.6   z");
        return _PathData_OptionsGear;
      }
    }

    /// <summary>
    /// Its outer circle has a radius of about 1000, the largest coordinates among these icons.
    /// </summary>
    public static Geometry PathData_MIDI
    {
      get
      {
        // The table files this geometry under "MIDI" and under
        // SafeActionType.EditMidiMarkData.ToString(). The first read fills the field, so both
        // entries hold this one instance.
        if (_PathData_MIDI is null)
          _PathData_MIDI = GenerateGeometry("M 999.9 0 C 447.6 0 0 447.6 0 1000 C 0 1552.3 447.6 2000 999.9 2000 C 1552.3 2000 1999.9 1552.3 1999.9 1000 C 1999.9 447.6 1552.3 0 999.9 0 z M 999.9 156.1 C 1466 156.1 1843.9 533.9 1843.9 1000 C 1843.9 1396.7 1570.1 1729.5 1201.2 1819.8 L 1201.2 1567.2 C 1201.2 1550.7 1182.3 1537.5 1159 1537.5 L 840.8 1537.5 C 817.4 1537.5 798.7 1550.7 798.7 1567.2 L 798.7 1819.8 C 429.8 1729.5 156 1396.7 156 1000 C 156 533.9 533.9 156.1 999.9 156.1 z M 942.9 252.2 L 942.9 374 C 901.9 394.8 873.8 437.4 873.8 486.5 C 873.8 535.7 901.9 578.2 942.9 599 L 942.9 714.6 L 1057 714.6 L 1057 599 C 1098 578.2 1126.1 535.6 1126.1 486.5 C 1126.1 437.4 1098 394.8 1057 374 L 1057 252.2 L 942.9 252.2 z M 589 408.5 L 490.2 465.5 L 551.1 571 C 526 609.5 523 660.4 547.5 703 C 572.1 745.6 617.7 768.4 663.6 765.9 L 721.4 866 L 820.2 809 L 762.4 708.9 C 787.5 670.3 790.5 619.4 766 576.9 C 741.4 534.4 695.8 511.5 649.9 514 L 589 408.5 z M 1410.9 408.5 L 1350 514 C 1304.1 511.5 1258.5 534.3 1233.9 576.9 C 1209.4 619.5 1212.4 670.3 1237.5 708.9 L 1179.7 809 L 1278.5 866 L 1336.3 765.9 C 1382.2 768.4 1427.8 745.5 1452.4 703 C 1476.9 660.5 1473.9 609.5 1448.8 571 L 1509.7 465.5 L 1410.9 408.5 z M 426.1 774.5 L 327.3 831.5 L 388.2 937 C 363.1 975.5 360.1 1026.4 384.6 1069 C 409.2 1111.6 454.8 1134.3 500.7 1131.9 L 558.6 1232 L 657.3 1174.9 L 599.5 1074.8 C 624.6 1036.3 627.6 985.4 603.1 942.9 C 578.5 900.3 532.9 877.5 487 880 L 426.1 774.5 z M 1573.8 774.5 L 1512.9 880 C 1467 877.5 1421.4 900.3 1396.8 942.9 C 1372.2 985.4 1375.2 1036.3 1400.4 1074.8 L 1342.6 1174.9 L 1441.4 1232 L 1499.2 1131.9 C 1545.1 1134.3 1590.7 1111.5 1615.3 1069 C 1639.8 1026.4 1636.7 975.5 1611.7 937 L 1672.6 831.5 L 1573.8 774.5 z");
        return _PathData_MIDI;
      }
    }

    #endregion PathData

    /// <summary>
    /// Generate the geometry object
    /// </summary>
    /// <param name="s">Data string</param>
    /// <returns></returns>
    private static Geometry GenerateGeometry(string s)
    {
      // Geometry.Parse reads the WPF path mini-language and builds a new object on every call, so
      // equal strings still give distinct geometries. A malformed string makes it throw, which
      // leaves the calling getter's field null, so the next read parses again.
      Geometry _p = Geometry.Parse(s);
      // Freezing makes the geometry read-only and usable from threads other than the one that
      // built it, which matters because one cached object goes to every caller. Any attempt to
      // change it, such as setting Transform, throws InvalidOperationException, so callers that
      // need a variant must Clone it first.
      _p.Freeze();
      return _p;
    }

    /// <summary>
    /// Retrieve path; null (no geometry) for a key without art
    /// </summary>
    /// <param name="s"></param>
    /// <returns></returns>
    public static Geometry GetPathByKey(string s)
    {
      // The lock covers only creation: it keeps two callers from both seeing pathDict as null and
      // building the table twice. The lookup below runs after the lock is released and only reads
      // the table.
      lock (pathDicLockObj)
      {
        if (pathDict is null)
        {
          // Runs once, on the first call. It reads every getter it lists, so that first caller
          // pays for parsing all those path strings, including the single-point ones in
          // PAC_Base.PathData.cs.
          InitialisePathDict();
        }
      }
      // An unknown key and a key stored with null, such as "Barline_Normal_Conn", both come back
      // as null, so callers cannot tell them apart. A null s behaves differently:
      // SortedDictionary.TryGetValue throws ArgumentNullException for it instead of returning
      // null.
      return pathDict.TryGetValue(s, out Geometry g) ? g : null;
    }

    /// <summary>
    /// Initialise the path dictionary
    /// </summary>
    private static void InitialisePathDict()
    {
      // Initialise it here. strings should match the MarkType names
      pathDict = new SortedDictionary<string, Geometry>
      {
        {"Accent", PathData_Accent },
        {"AntiAccent", PathData_AntiAccent },
        {"Barline_Double", PathData_Barline_Double },
        {"Barline_Double_Conn", null },
        {"Barline_Double_Striped", PathData_Barline_Double_Striped },
        {"Barline_Double_Striped_Conn", null },
        {"Barline_Last", PathData_Barline_Last },
        {"Barline_Last_Conn", null },
        {"Barline_Normal", PathData_Barline_Normal },
        {"Barline_Normal_Conn", null },
        {"Barline_Repeat_Back", PathData_Barline_Repeat_Back },
        {"Barline_Repeat_Back_Conn", PathData_Barline_Repeat_Back_Conn },
        {"Barline_Repeat_BackAndForward", PathData_Barline_Repeat_BackAndForward },
        {"Barline_Repeat_BackAndForward_Conn", PathData_Barline_Repeat_BackAndForward_Conn },
        {"Barline_Repeat_Forward", PathData_Barline_Repeat_Forward },
        {"Barline_Repeat_Forward_Conn", PathData_Barline_Repeat_Forward_Conn },
        {"Barline_Striped", PathData_Barline_Striped },
        {"Barline_Striped_Conn", null },
        {"BowDownward", PathData_BowDownward },
        {"BowUpward", PathData_BowUpward },
        {"BreathMark", PathData_BreathMark },
        {"Caesura", PathData_Caesura },
        {"ClefAlto", PathData_ClefAlto },
        {"ClefBass", PathData_ClefBass },
        {"ClefBass15H", PathData_ClefBass15H },
        {"ClefBass15L", PathData_ClefBass15L },
        {"ClefBass8H", PathData_ClefBass8H },
        {"ClefBass8L", PathData_ClefBass8L },
        {"ClefNeutral1", PathData_ClefNeutral1 },
        {"ClefNeutral2", PathData_ClefNeutral2 },
        {"ClefTAB", PathData_ClefTAB },
        {"ClefTreble", PathData_ClefTreble },
        {"ClefTreble15H", PathData_ClefTreble15H },
        {"ClefTreble15L", PathData_ClefTreble15L },
        {"ClefTreble8H", PathData_ClefTreble8H },
        {"ClefTreble8L", PathData_ClefTreble8L },
        {"Coda", PathData_Coda },
        {"CodaB4Beat1", PathData_Coda },
        {"CrossStick", PathData_CrossStick },
        {"DoNotDropLine", PathData_DoNotDropLine },
        {"Dot_dur", PathData_Dot_dur },
        {"DropLine", PathData_DropLine },
        {"Fermata", PathData_Fermata },
        {"FlamStrike", PathData_FlamStrike },
        {"Flat", PathData_Flat },
        {"FlatDouble", PathData_FlatDouble },
        {"GhostBrackets_Square_L", PathData_GhostBrackets_Square_L },
        {"GhostBrackets_Square_R", PathData_GhostBrackets_Square_R },
        {"GhostBracketsL", PathData_GhostBracketsL },
        {"GhostBracketsR", PathData_GhostBracketsR },
        {"Gruppetto", PathData_Gruppetto },
        {"HiHatClose", PathData_HiHatClose },
        {"HiHatHalfOpen", PathData_HiHatHalfOpen },
        {"HiHatOpen", PathData_HiHatOpen },
        {"MarcatoStrong", PathData_MarcatoStrong },
        {"MIDI", PathData_MIDI },
        { SafeActionType.EditMidiMarkData.ToString(), PathData_MIDI },
        {"MordentLower", PathData_MordentLower },
        {"MordentUpper", PathData_MordentUpper },
        {"Natural", PathData_Natural },
        {"Num0", PathData_Num0 },
        {"Num1", PathData_Num1 },
        {"Num2", PathData_Num2 },
        {"Num3", PathData_Num3 },
        {"Num4", PathData_Num4 },
        {"Num5", PathData_Num5 },
        {"Num6", PathData_Num6 },
        {"Num7", PathData_Num7 },
        {"Num8", PathData_Num8 },
        {"Num9", PathData_Num9 },
        {"o", PathData_o },
        {"o_1", PathData_o_1 },
        {"o_2", PathData_o_2 },
        {"PedalDown", PathData_PedalDown },
        {"PedalUp", PathData_PedalUp },
        { MarkType.RepeatBar.ToString(), PathData_RepeatBar },
        {"Rest1", PathData_Rest1 },
        {"Rest16", PathData_Rest16 },
        {"Rest2", PathData_Rest2 },
        {"Rest32", PathData_Rest32 },
        {"Rest4", PathData_Rest4 },
        {"Rest8", PathData_Rest8 },
        {"RimShot", PathData_RimShot },
        {"Segno", PathData_Segno },
        {"Sharp", PathData_Sharp },
        {"SharpDouble", PathData_SharpDouble },
        {"SnapPizzicato", PathData_SnapPizzicato },
        {"Square", PathData_Square },
        {"Square_Small", PathData_Square_Small },
        {"Staccatissimo", PathData_Staccatissimo },
        {"Staccato", PathData_Staccato },
        {"StickingL", PathData_StickingL },
        {"StickingR", PathData_StickingR },
        {"Tenuto", PathData_Tenuto },
        {"triangle", PathData_triangle },
        {"triangle_1", PathData_triangle_1 },
        {"triangle_2", PathData_triangle_2 },
        {"x", PathData_x },
        {"x_1", PathData_x_1 },
        {"x_2", PathData_x_2 },
      };
    }
  }
}
