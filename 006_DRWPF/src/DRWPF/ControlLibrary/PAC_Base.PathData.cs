/*
 * Supplies named symbol shapes as frozen WPF geometries, with one static getter per symbol. Each
 * getter parses the same single-point path through GenerateGeometry on its first read and returns
 * that cached object on every later read. Callers use the getters directly or by name:
 * InitialisePathDict reads nearly all of them once and files each result under the property name
 * without its PathData_ prefix, and GetPathByKey answers from that table. No getter reads another,
 * so they can be called in any order, and each touches only its own backing field.
 */
namespace DRWPF.ControlLibrary
{
  using System.Windows.Media;

  public abstract partial class PAC_Base
  {
    #region PathData (placeholders)

    // The path strings of these symbols are lost: each is an empty figure until its art is
    // redrawn, cached in its [ThreadStatic] field (PAC_Base.cs) like the symbols that kept theirs.
    private const string PathData_Placeholder = "M 0 0";

    /// <summary>
    /// Read directly or as GetPathByKey("Num3"). The first read builds and freezes the geometry,
    /// and every later read returns that same object, so a caller may compare by reference against
    /// this property.
    /// </summary>
    public static Geometry PathData_Num3
    {
      // The getter reads and writes only _PathData_Num3, so building one symbol never builds or
      // resets any other.
      get
      {
        // Null means the geometry is not built yet. Nothing in this getter ever sets the field
        // back to null, so after one successful read it only returns the cached value. If
        // GenerateGeometry throws, the field stays null and the next read tries again.
        if (_PathData_Num3 == null) { _PathData_Num3 = GenerateGeometry(PathData_Placeholder); }
        return _PathData_Num3;
      }
    }

    /// <summary>
    /// Num3 to Num9 parse the same string, but each getter calls GenerateGeometry on its own. The
    /// cached objects are therefore distinct and equal only in content:
    /// ReferenceEquals(PathData_Num3, PathData_Num4) is false.
    /// </summary>
    public static Geometry PathData_Num4
    {
      get
      {
        if (_PathData_Num4 == null) { _PathData_Num4 = GenerateGeometry(PathData_Placeholder); }
        return _PathData_Num4;
      }
    }

    public static Geometry PathData_Num5
    {
      get
      {
        if (_PathData_Num5 == null) { _PathData_Num5 = GenerateGeometry(PathData_Placeholder); }
        return _PathData_Num5;
      }
    }

    public static Geometry PathData_Num6
    {
      get
      {
        if (_PathData_Num6 == null) { _PathData_Num6 = GenerateGeometry(PathData_Placeholder); }
        return _PathData_Num6;
      }
    }

    public static Geometry PathData_Num7
    {
      get
      {
        if (_PathData_Num7 == null) { _PathData_Num7 = GenerateGeometry(PathData_Placeholder); }
        return _PathData_Num7;
      }
    }

    public static Geometry PathData_Num8
    {
      get
      {
        if (_PathData_Num8 == null) { _PathData_Num8 = GenerateGeometry(PathData_Placeholder); }
        return _PathData_Num8;
      }
    }

    public static Geometry PathData_Num9
    {
      get
      {
        if (_PathData_Num9 == null) { _PathData_Num9 = GenerateGeometry(PathData_Placeholder); }
        return _PathData_Num9;
      }
    }

    /// <summary>
    /// TSCommonTime and TSCutCommon are the only getters in this region with no entry in
    /// InitialisePathDict. GetPathByKey returns null for their names, so they are reached only
    /// through these properties.
    /// </summary>
    public static Geometry PathData_TSCommonTime
    {
      get
      {
        if (_PathData_TSCommonTime == null) { _PathData_TSCommonTime = GenerateGeometry(PathData_Placeholder); }
        return _PathData_TSCommonTime;
      }
    }

    /// <summary>
    /// Only the property name reaches this geometry. Adding it to InitialisePathDict under
    /// "TSCutCommon" would make it available by key like the other symbols.
    /// </summary>
    public static Geometry PathData_TSCutCommon
    {
      get
      {
        if (_PathData_TSCutCommon == null) { _PathData_TSCutCommon = GenerateGeometry(PathData_Placeholder); }
        return _PathData_TSCutCommon;
      }
    }

    /// <summary>
    /// Keyed as "Barline_Normal". Its companion key "Barline_Normal_Conn" is stored with a null
    /// value, so looking it up finds the key yet still returns null, the same result as for an
    /// unknown key.
    /// </summary>
    public static Geometry PathData_Barline_Normal
    {
      get
      {
        if (_PathData_Barline_Normal == null) { _PathData_Barline_Normal = GenerateGeometry(PathData_Placeholder); }
        return _PathData_Barline_Normal;
      }
    }

    public static Geometry PathData_Barline_Last
    {
      get
      {
        if (_PathData_Barline_Last == null) { _PathData_Barline_Last = GenerateGeometry(PathData_Placeholder); }
        return _PathData_Barline_Last;
      }
    }

    /// <summary>
    /// The three repeat barlines are the only ones with a _Conn getter. InitialisePathDict maps
    /// each repeat _Conn key to that getter, whereas the _Conn keys of the normal, last, double and
    /// striped barlines map to null.
    /// </summary>
    public static Geometry PathData_Barline_Repeat_BackAndForward
    {
      get
      {
        if (_PathData_Barline_Repeat_BackAndForward == null) { _PathData_Barline_Repeat_BackAndForward = GenerateGeometry(PathData_Placeholder); }
        return _PathData_Barline_Repeat_BackAndForward;
      }
    }

    /// <summary>
    /// Answers the key "Barline_Repeat_BackAndForward_Conn". It is a separate object from
    /// PathData_Barline_Repeat_BackAndForward, so replacing one shape leaves the other untouched.
    /// </summary>
    public static Geometry PathData_Barline_Repeat_BackAndForward_Conn
    {
      get
      {
        if (_PathData_Barline_Repeat_BackAndForward_Conn == null) { _PathData_Barline_Repeat_BackAndForward_Conn = GenerateGeometry(PathData_Placeholder); }
        return _PathData_Barline_Repeat_BackAndForward_Conn;
      }
    }

    /// <summary>
    /// Keyed as "Barline_Repeat_Back". The table also holds "Barline_Repeat_Back_Conn", filled from
    /// the next getter, so both lookups return geometries.
    /// </summary>
    public static Geometry PathData_Barline_Repeat_Back
    {
      get
      {
        if (_PathData_Barline_Repeat_Back == null) { _PathData_Barline_Repeat_Back = GenerateGeometry(PathData_Placeholder); }
        return _PathData_Barline_Repeat_Back;
      }
    }

    public static Geometry PathData_Barline_Repeat_Back_Conn
    {
      get
      {
        if (_PathData_Barline_Repeat_Back_Conn == null) { _PathData_Barline_Repeat_Back_Conn = GenerateGeometry(PathData_Placeholder); }
        return _PathData_Barline_Repeat_Back_Conn;
      }
    }

    public static Geometry PathData_Barline_Repeat_Forward
    {
      get
      {
        if (_PathData_Barline_Repeat_Forward == null) { _PathData_Barline_Repeat_Forward = GenerateGeometry(PathData_Placeholder); }
        return _PathData_Barline_Repeat_Forward;
      }
    }

    public static Geometry PathData_Barline_Repeat_Forward_Conn
    {
      get
      {
        if (_PathData_Barline_Repeat_Forward_Conn == null) { _PathData_Barline_Repeat_Forward_Conn = GenerateGeometry(PathData_Placeholder); }
        return _PathData_Barline_Repeat_Forward_Conn;
      }
    }

    /// <summary>
    /// Barline_Double and Barline_Double_Striped are separate keys. Their _Conn keys both map to
    /// null rather than to either of these geometries.
    /// </summary>
    public static Geometry PathData_Barline_Double
    {
      get
      {
        if (_PathData_Barline_Double == null) { _PathData_Barline_Double = GenerateGeometry(PathData_Placeholder); }
        return _PathData_Barline_Double;
      }
    }

    public static Geometry PathData_Barline_Double_Striped
    {
      get
      {
        if (_PathData_Barline_Double_Striped == null) { _PathData_Barline_Double_Striped = GenerateGeometry(PathData_Placeholder); }
        return _PathData_Barline_Double_Striped;
      }
    }

    /// <summary>
    /// The last of the plain barlines: "Barline_Striped" returns this geometry, while
    /// "Barline_Striped_Conn" returns null.
    /// </summary>
    public static Geometry PathData_Barline_Striped
    {
      get
      {
        if (_PathData_Barline_Striped == null) { _PathData_Barline_Striped = GenerateGeometry(PathData_Placeholder); }
        return _PathData_Barline_Striped;
      }
    }

    /// <summary>
    /// Clef getters are keyed by their exact names, including the octave suffixes 8H, 8L, 15H and
    /// 15L. The sorted table compares keys case-sensitively, so "ClefTreble8h" or "clefalto" finds
    /// nothing and yields null.
    /// </summary>
    public static Geometry PathData_ClefAlto
    {
      get
      {
        if (_PathData_ClefAlto == null) { _PathData_ClefAlto = GenerateGeometry(PathData_Placeholder); }
        return _PathData_ClefAlto;
      }
    }

    public static Geometry PathData_ClefBass
    {
      get
      {
        if (_PathData_ClefBass == null) { _PathData_ClefBass = GenerateGeometry(PathData_Placeholder); }
        return _PathData_ClefBass;
      }
    }

    public static Geometry PathData_ClefBass8H
    {
      get
      {
        if (_PathData_ClefBass8H == null) { _PathData_ClefBass8H = GenerateGeometry(PathData_Placeholder); }
        return _PathData_ClefBass8H;
      }
    }

    public static Geometry PathData_ClefBass8L
    {
      get
      {
        if (_PathData_ClefBass8L == null) { _PathData_ClefBass8L = GenerateGeometry(PathData_Placeholder); }
        return _PathData_ClefBass8L;
      }
    }

    public static Geometry PathData_ClefBass15H
    {
      get
      {
        if (_PathData_ClefBass15H == null) { _PathData_ClefBass15H = GenerateGeometry(PathData_Placeholder); }
        return _PathData_ClefBass15H;
      }
    }

    public static Geometry PathData_ClefBass15L
    {
      get
      {
        if (_PathData_ClefBass15L == null) { _PathData_ClefBass15L = GenerateGeometry(PathData_Placeholder); }
        return _PathData_ClefBass15L;
      }
    }

    public static Geometry PathData_ClefNeutral1
    {
      get
      {
        if (_PathData_ClefNeutral1 == null) { _PathData_ClefNeutral1 = GenerateGeometry(PathData_Placeholder); }
        return _PathData_ClefNeutral1;
      }
    }

    public static Geometry PathData_ClefNeutral2
    {
      get
      {
        if (_PathData_ClefNeutral2 == null) { _PathData_ClefNeutral2 = GenerateGeometry(PathData_Placeholder); }
        return _PathData_ClefNeutral2;
      }
    }

    public static Geometry PathData_ClefTAB
    {
      get
      {
        if (_PathData_ClefTAB == null) { _PathData_ClefTAB = GenerateGeometry(PathData_Placeholder); }
        return _PathData_ClefTAB;
      }
    }

    public static Geometry PathData_ClefTreble
    {
      get
      {
        if (_PathData_ClefTreble == null) { _PathData_ClefTreble = GenerateGeometry(PathData_Placeholder); }
        return _PathData_ClefTreble;
      }
    }

    public static Geometry PathData_ClefTreble8H
    {
      get
      {
        if (_PathData_ClefTreble8H == null) { _PathData_ClefTreble8H = GenerateGeometry(PathData_Placeholder); }
        return _PathData_ClefTreble8H;
      }
    }

    public static Geometry PathData_ClefTreble8L
    {
      get
      {
        if (_PathData_ClefTreble8L == null) { _PathData_ClefTreble8L = GenerateGeometry(PathData_Placeholder); }
        return _PathData_ClefTreble8L;
      }
    }

    public static Geometry PathData_ClefTreble15H
    {
      get
      {
        if (_PathData_ClefTreble15H == null) { _PathData_ClefTreble15H = GenerateGeometry(PathData_Placeholder); }
        return _PathData_ClefTreble15H;
      }
    }

    public static Geometry PathData_ClefTreble15L
    {
      get
      {
        if (_PathData_ClefTreble15L == null) { _PathData_ClefTreble15L = GenerateGeometry(PathData_Placeholder); }
        return _PathData_ClefTreble15L;
      }
    }

    /// <summary>
    /// Caesura and BreathMark are separate keys and separate objects, although both parse the same
    /// string.
    /// </summary>
    public static Geometry PathData_Caesura
    {
      get
      {
        if (_PathData_Caesura == null) { _PathData_Caesura = GenerateGeometry(PathData_Placeholder); }
        return _PathData_Caesura;
      }
    }

    public static Geometry PathData_BreathMark
    {
      get
      {
        if (_PathData_BreathMark == null) { _PathData_BreathMark = GenerateGeometry(PathData_Placeholder); }
        return _PathData_BreathMark;
      }
    }

    /// <summary>
    /// GetPathByKey("Fermata") returns this non-null geometry, so code that treats null as no shape
    /// still receives an object here. Only unknown keys and the keys stored with null yield null.
    /// </summary>
    public static Geometry PathData_Fermata
    {
      get
      {
        if (_PathData_Fermata == null) { _PathData_Fermata = GenerateGeometry(PathData_Placeholder); }
        return _PathData_Fermata;
      }
    }

    public static Geometry PathData_PedalDown
    {
      get
      {
        if (_PathData_PedalDown == null) { _PathData_PedalDown = GenerateGeometry(PathData_Placeholder); }
        return _PathData_PedalDown;
      }
    }

    public static Geometry PathData_PedalUp
    {
      get
      {
        if (_PathData_PedalUp == null) { _PathData_PedalUp = GenerateGeometry(PathData_Placeholder); }
        return _PathData_PedalUp;
      }
    }

    /// <summary>
    /// Filed under MarkType.RepeatBar.ToString() rather than a literal, so its key follows the name
    /// of that enum member; renaming the member renames the key with it.
    /// </summary>
    public static Geometry PathData_RepeatBar
    {
      get
      {
        if (_PathData_RepeatBar == null) { _PathData_RepeatBar = GenerateGeometry(PathData_Placeholder); }
        return _PathData_RepeatBar;
      }
    }

    public static Geometry PathData_Sharp
    {
      get
      {
        if (_PathData_Sharp == null) { _PathData_Sharp = GenerateGeometry(PathData_Placeholder); }
        return _PathData_Sharp;
      }
    }

    public static Geometry PathData_Flat
    {
      get
      {
        if (_PathData_Flat == null) { _PathData_Flat = GenerateGeometry(PathData_Placeholder); }
        return _PathData_Flat;
      }
    }

    /// <summary>
    /// Natural, Sharp and Flat each cache their own instance. A caller gets a frozen object that
    /// every other caller shares, so it must Clone it before changing its Transform.
    /// </summary>
    public static Geometry PathData_Natural
    {
      get
      {
        if (_PathData_Natural == null) { _PathData_Natural = GenerateGeometry(PathData_Placeholder); }
        return _PathData_Natural;
      }
    }

    public static Geometry PathData_Segno
    {
      get
      {
        if (_PathData_Segno == null) { _PathData_Segno = GenerateGeometry(PathData_Placeholder); }
        return _PathData_Segno;
      }
    }

    /// <summary>
    /// Serves two keys, "Coda" and "CodaB4Beat1". InitialisePathDict reads this property twice, and
    /// the first read fills the field, so both entries hold the same instance.
    /// </summary>
    public static Geometry PathData_Coda
    {
      get
      {
        if (_PathData_Coda == null) { _PathData_Coda = GenerateGeometry(PathData_Placeholder); }
        return _PathData_Coda;
      }
    }

    /// <summary>
    /// Rest getters run Rest1, Rest2 and Rest4 up to Rest32. The table sorts keys as strings,
    /// placing "Rest16" before "Rest2", which affects only enumeration order, not lookups.
    /// </summary>
    public static Geometry PathData_Rest1
    {
      get
      {
        if (_PathData_Rest1 == null) { _PathData_Rest1 = GenerateGeometry(PathData_Placeholder); }
        return _PathData_Rest1;
      }
    }

    public static Geometry PathData_Rest2
    {
      get
      {
        if (_PathData_Rest2 == null) { _PathData_Rest2 = GenerateGeometry(PathData_Placeholder); }
        return _PathData_Rest2;
      }
    }

    public static Geometry PathData_Rest4
    {
      get
      {
        if (_PathData_Rest4 == null) { _PathData_Rest4 = GenerateGeometry(PathData_Placeholder); }
        return _PathData_Rest4;
      }
    }

    public static Geometry PathData_Rest8
    {
      get
      {
        if (_PathData_Rest8 == null) { _PathData_Rest8 = GenerateGeometry(PathData_Placeholder); }
        return _PathData_Rest8;
      }
    }

    public static Geometry PathData_Rest16
    {
      get
      {
        if (_PathData_Rest16 == null) { _PathData_Rest16 = GenerateGeometry(PathData_Placeholder); }
        return _PathData_Rest16;
      }
    }

    public static Geometry PathData_Rest32
    {
      get
      {
        if (_PathData_Rest32 == null) { _PathData_Rest32 = GenerateGeometry(PathData_Placeholder); }
        return _PathData_Rest32;
      }
    }

    /// <summary>
    /// The short names o, x and triangle, with their _1 and _2 variants, are used unchanged as
    /// keys. Callers must pass them in lowercase, for example "x_2" rather than "X_2".
    /// </summary>
    public static Geometry PathData_o_1
    {
      get
      {
        if (_PathData_o_1 == null) { _PathData_o_1 = GenerateGeometry(PathData_Placeholder); }
        return _PathData_o_1;
      }
    }

    public static Geometry PathData_o
    {
      get
      {
        if (_PathData_o == null) { _PathData_o = GenerateGeometry(PathData_Placeholder); }
        return _PathData_o;
      }
    }

    public static Geometry PathData_x
    {
      get
      {
        if (_PathData_x == null) { _PathData_x = GenerateGeometry(PathData_Placeholder); }
        return _PathData_x;
      }
    }

    public static Geometry PathData_x_1
    {
      get
      {
        if (_PathData_x_1 == null) { _PathData_x_1 = GenerateGeometry(PathData_Placeholder); }
        return _PathData_x_1;
      }
    }

    public static Geometry PathData_x_2
    {
      get
      {
        if (_PathData_x_2 == null) { _PathData_x_2 = GenerateGeometry(PathData_Placeholder); }
        return _PathData_x_2;
      }
    }

    public static Geometry PathData_triangle
    {
      get
      {
        if (_PathData_triangle == null) { _PathData_triangle = GenerateGeometry(PathData_Placeholder); }
        return _PathData_triangle;
      }
    }

    public static Geometry PathData_triangle_1
    {
      get
      {
        if (_PathData_triangle_1 == null) { _PathData_triangle_1 = GenerateGeometry(PathData_Placeholder); }
        return _PathData_triangle_1;
      }
    }

    public static Geometry PathData_triangle_2
    {
      get
      {
        if (_PathData_triangle_2 == null) { _PathData_triangle_2 = GenerateGeometry(PathData_Placeholder); }
        return _PathData_triangle_2;
      }
    }

    /// <summary>
    /// o_2 sits apart from o and o_1 in this file but is filed next to them in the sorted table;
    /// position in this file has no effect on lookup.
    /// </summary>
    public static Geometry PathData_o_2
    {
      get
      {
        if (_PathData_o_2 == null) { _PathData_o_2 = GenerateGeometry(PathData_Placeholder); }
        return _PathData_o_2;
      }
    }

    /// <summary>
    /// FlatDouble and SharpDouble carry Double as a suffix in both property and key. A lookup for
    /// "DoubleFlat" is not in the table and returns null.
    /// </summary>
    public static Geometry PathData_FlatDouble
    {
      get
      {
        if (_PathData_FlatDouble == null) { _PathData_FlatDouble = GenerateGeometry(PathData_Placeholder); }
        return _PathData_FlatDouble;
      }
    }

    public static Geometry PathData_SharpDouble
    {
      get
      {
        if (_PathData_SharpDouble == null) { _PathData_SharpDouble = GenerateGeometry(PathData_Placeholder); }
        return _PathData_SharpDouble;
      }
    }

    public static Geometry PathData_Dot_dur
    {
      get
      {
        if (_PathData_Dot_dur == null) { _PathData_Dot_dur = GenerateGeometry(PathData_Placeholder); }
        return _PathData_Dot_dur;
      }
    }

    public static Geometry PathData_Gruppetto
    {
      get
      {
        if (_PathData_Gruppetto == null) { _PathData_Gruppetto = GenerateGeometry(PathData_Placeholder); }
        return _PathData_Gruppetto;
      }
    }

    public static Geometry PathData_MordentLower
    {
      get
      {
        if (_PathData_MordentLower == null) { _PathData_MordentLower = GenerateGeometry(PathData_Placeholder); }
        return _PathData_MordentLower;
      }
    }

    public static Geometry PathData_MordentUpper
    {
      get
      {
        if (_PathData_MordentUpper == null) { _PathData_MordentUpper = GenerateGeometry(PathData_Placeholder); }
        return _PathData_MordentUpper;
      }
    }

    /// <summary>
    /// The three hi-hat getters, Open, HalfOpen and Close, are keyed by those exact names; the key
    /// is "HiHatClose", not "HiHatClosed".
    /// </summary>
    public static Geometry PathData_HiHatOpen
    {
      get
      {
        if (_PathData_HiHatOpen == null) { _PathData_HiHatOpen = GenerateGeometry(PathData_Placeholder); }
        return _PathData_HiHatOpen;
      }
    }

    public static Geometry PathData_HiHatHalfOpen
    {
      get
      {
        if (_PathData_HiHatHalfOpen == null) { _PathData_HiHatHalfOpen = GenerateGeometry(PathData_Placeholder); }
        return _PathData_HiHatHalfOpen;
      }
    }

    public static Geometry PathData_HiHatClose
    {
      get
      {
        if (_PathData_HiHatClose == null) { _PathData_HiHatClose = GenerateGeometry(PathData_Placeholder); }
        return _PathData_HiHatClose;
      }
    }

    /// <summary>
    /// Accent is the first entry InitialisePathDict evaluates. Because the initialiser reads every
    /// listed getter, the first GetPathByKey call builds all of these symbols at once, not just the
    /// one requested.
    /// </summary>
    public static Geometry PathData_Accent
    {
      get
      {
        if (_PathData_Accent == null) { _PathData_Accent = GenerateGeometry(PathData_Placeholder); }
        return _PathData_Accent;
      }
    }

    public static Geometry PathData_AntiAccent
    {
      get
      {
        if (_PathData_AntiAccent == null) { _PathData_AntiAccent = GenerateGeometry(PathData_Placeholder); }
        return _PathData_AntiAccent;
      }
    }

    public static Geometry PathData_Staccato
    {
      get
      {
        if (_PathData_Staccato == null) { _PathData_Staccato = GenerateGeometry(PathData_Placeholder); }
        return _PathData_Staccato;
      }
    }

    public static Geometry PathData_Staccatissimo
    {
      get
      {
        if (_PathData_Staccatissimo == null) { _PathData_Staccatissimo = GenerateGeometry(PathData_Placeholder); }
        return _PathData_Staccatissimo;
      }
    }

    public static Geometry PathData_MarcatoStrong
    {
      get
      {
        if (_PathData_MarcatoStrong == null) { _PathData_MarcatoStrong = GenerateGeometry(PathData_Placeholder); }
        return _PathData_MarcatoStrong;
      }
    }

    public static Geometry PathData_Tenuto
    {
      get
      {
        if (_PathData_Tenuto == null) { _PathData_Tenuto = GenerateGeometry(PathData_Placeholder); }
        return _PathData_Tenuto;
      }
    }

    public static Geometry PathData_SnapPizzicato
    {
      get
      {
        if (_PathData_SnapPizzicato == null) { _PathData_SnapPizzicato = GenerateGeometry(PathData_Placeholder); }
        return _PathData_SnapPizzicato;
      }
    }

    /// <summary>
    /// StickingL and StickingR pair by a trailing L or R; each side is its own key and its own
    /// cached object.
    /// </summary>
    public static Geometry PathData_StickingL
    {
      get
      {
        if (_PathData_StickingL == null) { _PathData_StickingL = GenerateGeometry(PathData_Placeholder); }
        return _PathData_StickingL;
      }
    }

    public static Geometry PathData_StickingR
    {
      get
      {
        if (_PathData_StickingR == null) { _PathData_StickingR = GenerateGeometry(PathData_Placeholder); }
        return _PathData_StickingR;
      }
    }

    /// <summary>
    /// BowUpward and BowDownward are keyed with the full words; short forms such as "BowUp" are not
    /// in the table.
    /// </summary>
    public static Geometry PathData_BowUpward
    {
      get
      {
        if (_PathData_BowUpward == null) { _PathData_BowUpward = GenerateGeometry(PathData_Placeholder); }
        return _PathData_BowUpward;
      }
    }

    public static Geometry PathData_BowDownward
    {
      get
      {
        if (_PathData_BowDownward == null) { _PathData_BowDownward = GenerateGeometry(PathData_Placeholder); }
        return _PathData_BowDownward;
      }
    }

    /// <summary>
    /// RimShot and CrossStick are filed under their own keys. Each is built the first time either
    /// it or the whole table is read.
    /// </summary>
    public static Geometry PathData_RimShot
    {
      get
      {
        if (_PathData_RimShot == null) { _PathData_RimShot = GenerateGeometry(PathData_Placeholder); }
        return _PathData_RimShot;
      }
    }

    public static Geometry PathData_CrossStick
    {
      get
      {
        if (_PathData_CrossStick == null) { _PathData_CrossStick = GenerateGeometry(PathData_Placeholder); }
        return _PathData_CrossStick;
      }
    }

    /// <summary>
    /// Square and Square_Small are independent: Square_Small is parsed on its own, not derived from
    /// Square by scaling.
    /// </summary>
    public static Geometry PathData_Square
    {
      get
      {
        if (_PathData_Square == null) { _PathData_Square = GenerateGeometry(PathData_Placeholder); }
        return _PathData_Square;
      }
    }

    public static Geometry PathData_Square_Small
    {
      get
      {
        if (_PathData_Square_Small == null) { _PathData_Square_Small = GenerateGeometry(PathData_Placeholder); }
        return _PathData_Square_Small;
      }
    }

    public static Geometry PathData_GhostBracketsL
    {
      get
      {
        if (_PathData_GhostBracketsL == null) { _PathData_GhostBracketsL = GenerateGeometry(PathData_Placeholder); }
        return _PathData_GhostBracketsL;
      }
    }

    public static Geometry PathData_GhostBracketsR
    {
      get
      {
        if (_PathData_GhostBracketsR == null) { _PathData_GhostBracketsR = GenerateGeometry(PathData_Placeholder); }
        return _PathData_GhostBracketsR;
      }
    }

    /// <summary>
    /// The square bracket pair puts an underscore before Square and before the side letter, unlike
    /// GhostBracketsL and GhostBracketsR, so lookups must match each spelling exactly.
    /// </summary>
    public static Geometry PathData_GhostBrackets_Square_L
    {
      get
      {
        if (_PathData_GhostBrackets_Square_L == null) { _PathData_GhostBrackets_Square_L = GenerateGeometry(PathData_Placeholder); }
        return _PathData_GhostBrackets_Square_L;
      }
    }

    /// <summary>
    /// A new symbol follows this pattern: a getter, a backing field declared with the others, and
    /// an entry in InitialisePathDict if it must be reachable by name.
    /// </summary>
    public static Geometry PathData_GhostBrackets_Square_R
    {
      get
      {
        if (_PathData_GhostBrackets_Square_R == null) { _PathData_GhostBrackets_Square_R = GenerateGeometry(PathData_Placeholder); }
        return _PathData_GhostBrackets_Square_R;
      }
    }

    #endregion
  }
}
