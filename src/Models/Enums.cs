/*
 * The small choices a project stores: who sings a line, where its lyrics came from, what backs a
 * recorded take, and which animated background the lyrics preview draws.
 */
namespace MiKara.Models;

public enum VocalRole
{
    Male,
    Female,
    Mixed
}

public enum LyricsAcquisitionMode
{
    Unknown,
    None,
    SuppliedText,
    AutomaticRecognition
}

public enum RecordingBackingMode
{
    Instrumental,
    Original,
    VoiceOnly
}

/// <summary>
/// In the order of MainWindow.BuildBackgroundItems, which is the combo order.
/// </summary>
public enum KaraokeBackgroundMode
{
    Solid,
    ColorFlow,
    Plasma,
    Spectrum,
    Aurora,
    Starfield,
    NeonTunnel,
    SoftWaves,
    Nebula,
    Bokeh,
    EqualizerBars,
    BeatGrid,
    PulseRings,
    WaveTunnel,
    DiscoDots,
    SparkShower,
    PolygonMesh,
    MoonlightMist,
    VerticalLightBeams,
    ColorPulse,
    LaserSweep,
    SpectrumRibbon,
    FireGlow,
    IceCrystal,
    ElectricStorm,
    AuroraFlow2,
    GalaxyDrift
}
