/*
 * Immutable positional record holding a protocol string, four hash or fingerprint strings, and an
 * optional bound study fingerprint.
 */
using System.Text.Json;
using PelbeTor.Core;

namespace PelbeTor.Prime;

public sealed record PrimeTransferTargetMediumReview(
    string Protocol,
    string TargetContextSha256,
    string ReviewedStudyFingerprint,
    string ParentSessionSha256,
    string MediumRecipeSha256,
    string BoundStudyFingerprint = "");
