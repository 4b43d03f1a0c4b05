namespace PelbeTor.Prime;

/// <summary>
/// A normalized scientific reference associated with the bundled research examples.
/// </summary>
public sealed record ResearchReference(string Id, string Title, string Authors, string Year, string Doi, string Scope)
{
	/// <summary>
	/// Indicates whether the reference supplies a DOI.
	/// </summary>
	public bool HasDoi => !string.IsNullOrWhiteSpace(Doi);

	/// <summary>
	/// DOI resolver URL for the reference, or an empty string when the source did not provide a DOI.
	/// </summary>
	public string Url => HasDoi ? $"https://doi.org/{Doi}" : "";

	/// <summary>
	/// Additional publication or resource metadata when source data exposes it; empty when unavailable.
	/// </summary>
	public string Publication { get; init; } = "";
}

/// <summary>
/// A curated example with a checksum-verified dataset, mapped to a research reference.
/// </summary>
public sealed record ResearchExample(string Id, string Title, string Modality, string ReferenceId,
	string DatasetDoi, string License, string RelativeArchive, string Sha256, string ReadmeEntry,
	string DataDescription, string ProcessingStatus)
{
	/// <summary>
	/// Whether the dataset must stay local rather than being redistributed.
	/// </summary>
	public bool LocalOnly { get; init; }

	/// <summary>
	/// Research-reference identifiers describing the method or reconstruction target; metadata only, not files or executable code.
	/// </summary>
	public string[] MethodReferenceIds { get; init; } = [];
}

/// <summary>
/// A file within an example archive, with its path and size in bytes.
/// </summary>
public sealed record ExampleFile(string Path, long Bytes);
