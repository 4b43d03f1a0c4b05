/*
 * Pairs an original file's path with its recorded SHA-256 hex digest, which verification
 * recomputes to detect changed files.
 */
namespace PelbeTor.Prime;

public sealed record InputFile(string Path,string Sha256);
