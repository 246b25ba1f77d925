namespace NoQuarter.Server;

/// <summary>
/// Which rooms may run client-side prediction (--prediction): every room, standard rooms only, or
/// none. On is the default, as ServerConfig allows prediction everywhere.
/// </summary>
public enum PredictionPolicy : byte
{
    On,
    StandardOnly,
    Off,
}
