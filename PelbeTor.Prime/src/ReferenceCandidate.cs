/*
 * Immutable row of the reference candidate table; FitAccepted is true only for one exact State
 * string, and Candidate gives a label such as "Name · δ 3.3000 ppm".
 */
using PelbeTor.Core;

namespace PelbeTor.Prime;

/// <summary>One immutable row of the reference candidate table.</summary>
public sealed record ReferenceCandidate(
    string CatalogueId,
    string Name,
    double Ppm,
    double HalfWidth,
    double Snr,
    double? MeasuredD,
    double? R2,
    double? Radius,
    double? ExpectedD,
    string State,
    string Evidence)
{
    public string Candidate => $"{Name} · δ {Ppm:F4} ppm";
    public bool FitAccepted => State == "Candidata: confirmar identidad";
}
