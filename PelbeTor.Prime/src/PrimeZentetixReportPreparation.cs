/*
 * Bundles a map with an optional image path, an unavailability reason and its source kind for a
 * report.
 */
using PelbeTor.Core;

namespace PelbeTor.Prime;

public sealed record PrimeZentetixReportPreparation(
    PrimeMap Map,
    string? PngPath,
    string? UnavailableReason,
    string SourceKind,
    string? PresentationRevision = null,
    ReportSpectrumAnnotations? SpectrumAnnotations = null);
