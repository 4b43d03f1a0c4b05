using PelbeTor.Prime;

namespace PelbeTor.Core;

/// <summary>Guidance on the 1-D projection and its band decomposition: retrieval, legend and review notes.</summary>
public static class ProjectionGuidance
{
    public static AssistantDocument[] Retrieve(string question, string language, bool activeProjection) => throw new NotImplementedException("P10");
    public static string Legend(bool browseable, bool isDictionaryMarginal, string language, bool isMixtureLobes) => throw new NotImplementedException("P10");
    public static string Review(DosyProjectionModel? projection, string language) => throw new NotImplementedException("P10");
}

/// <summary>Guidance on convection diagnosis and its conditional correction.</summary>
public static class ConvectionGuidance
{
    public static AssistantDocument[] Retrieve(string question, string language) => throw new NotImplementedException("P10");
}

/// <summary>Guidance on spectral windows, regions and ppm ranges.</summary>
public static class WindowGuidance
{
    public static AssistantDocument[] Retrieve(string question, string language) => throw new NotImplementedException("P10");
}

/// <summary>General DOSY guidance: encoding, attenuation, inversion and interpretation.</summary>
public static class DosyGuidance
{
    public static AssistantDocument[] Retrieve(string question, string language) => throw new NotImplementedException("P10");
}

/// <summary>Brings a retrieved document in line with the current DOSY defaults.</summary>
public static class CurrentDosyGuidance
{
    public static AssistantDocument Apply(AssistantDocument document, string language) => throw new NotImplementedException("P10");
}

/// <summary>Review notes on the descriptive 2-D Gaussian field.</summary>
public static class DosyFieldGuidance
{
    public static string Review(DosyGaussianField? field, string language) => throw new NotImplementedException("P10");
    public static string FigureReview(DosyGaussianField? field, string language) => throw new NotImplementedException("P10");
}

/// <summary>Keyword search over the research references (<see cref="ResearchLibrary.References"/>).</summary>
public static class ResearchKnowledge
{
    public static IReadOnlyList<KnowledgeMatch> Search(string query, int max) => throw new NotImplementedException("P10");
}

/// <summary>Keyword search over the program's scientific help topics.</summary>
public static class ScientificHelpKnowledge
{
    public static IReadOnlyList<KnowledgeMatch> Search(string query, int max) => throw new NotImplementedException("P10");
}
