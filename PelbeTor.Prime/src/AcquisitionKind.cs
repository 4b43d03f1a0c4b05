namespace PelbeTor.Prime;

/// <summary>
/// Top-level Prime acquisition family.
/// </summary>
public enum AcquisitionKind
{
    /// <summary>Conventional DOSY.</summary>
    ConventionalDosy,

    /// <summary>SPEN-DOSY (Spatially Encoded NMR DOSY).</summary>
    SpenDosy,

    /// <summary>Ultrafast Diffusion (UF).</summary>
    UltrafastDiffusion,

    /// <summary>Experimental Ultrafast DOSY.</summary>
    ExperimentalUltrafastDosy,
}
