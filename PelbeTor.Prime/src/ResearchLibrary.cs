/*
 * Holds a fixed catalog of literature references and example data packages, plus helpers that find
 * an example ZIP under a root folder, check its SHA-256 against the catalog, list its entries and
 * show a bounded text preview of selected entries. VerifyArchive returns the resolved archive path
 * that Files and ReadText take. Those two do not check the hash themselves, and each opens and
 * disposes the ZIP on its own, so no handle is shared between calls. The file also declares two
 * small result records for peaks and drift, and a helper that turns a study's input list into a
 * hash that does not depend on input order.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace PelbeTor.Prime;

/// <summary>
/// Biblioteca de referencias y ejemplos autocontenidos. Es estricta con el alcance:
/// organizar material verificable no equivale a realizar una revisión exhaustiva.
/// </summary>
public static class ResearchLibrary
{
    /// <summary>
    /// Public constants exposed with the catalog so a caller can show when and within what limits
    /// it was assembled; nothing in this class reads them.
    /// </summary>
    public const string SearchDate = "2026-09-30";
    public const string CatalogDate = "2026-09-30";
    /// <summary>
    /// Scope statement shown alongside the catalog; it says that opening an example runs none of
    /// its packaged code, and ReadText keeps to that by refusing anything outside its list of text
    /// entries.
    /// </summary>
    public const string Scope = "Fuentes primarias, conjuntos abiertos y ejemplos locales aportados por el usuario, diferenciados por procedencia y licencia. No es una revisión exhaustiva. Datos reales no equivalen a reconstrucción validada en Prime. No se ejecuta código de los paquetes al abrir un ejemplo.";

    /// <summary>
    /// Each entry's first argument is the short identifier that Examples uses as its primary
    /// reference and in MethodReferenceIds. Nothing in this class checks that those identifiers
    /// resolve, so renaming one here silently breaks the link. Entries set Publication with an
    /// initializer only where a journal citation is given.
    /// </summary>
    public static ResearchReference[] References { get; } = [
        new("ICOSHIFT2010","icoshift: A versatile tool for the rapid alignment of 1D NMR spectra","F. Savorani; G. Tomasi; S. B. Engelsen","2010","10.1016/j.jmr.2009.11.012","iCOshift-Prime modificado v2, implementación propia C# con controles DOSY; NO es la versión oficial. Núcleo heredado de mfitzp/icoshift (BSD-2-Clause), commit 1b820a0f6124d9637695ce234f56e1a54f05a379. Contrastado con el ZIP MATLAB 3.0 aportado por el usuario, SHA-256 6953FEAD9D6CA84F2E9EF6C41D09BF67ABC1ECB194F8D45C21403245A690336B. No reproduce todas sus opciones; auditoría y límites en AUDITORIA_ICOSHIFT_0.7.0.md."),
        new("ST1965","Spin Diffusion Measurements: Spin Echoes in the Presence of a Time-Dependent Field Gradient","E. O. Stejskal; J. E. Tanner","1965","10.1063/1.1695690","Codificación de difusión. La fórmula guiada sólo cubre PGSE rectangular, no formas arbitrarias."),
        new("CP1954","Effects of Diffusion on Free Precession in Nuclear Magnetic Resonance Experiments","H. Y. Carr; E. M. Purcell","1954","10.1103/PhysRev.94.630","Fundamento de los trenes de ecos y de la influencia de difusión en la medida de T₂."){ Publication="Physical Review 94(3), 630–638" },
        new("CPMG1958","Modified Spin-Echo Method for Measuring Nuclear Relaxation Times","S. Meiboom; D. Gill","1958","10.1063/1.1716296","Lectura Carr–Purcell–Meiboom–Gill (CPMG). El tren de ecos tiene autoría publicada; la lectura bajo gradiente puede aportar relajación efectiva."){ Publication="Review of Scientific Instruments 29(8), 688–691" },
        new("UF2002",
            "The acquisition of multidimensional NMR spectra within a single scan",
            "L. Frydman; T. Scherf; A. Lupulescu",
            "2002","10.1073/pnas.252644399",
            "Fundamento histórico de adquisición multidimensional ultrafast con codificación espacial. No es una publicación D–T₂ ni implica que el 1502, con NS=16, se adquiriera en un solo scan.")
            { Publication="Proceedings of the National Academy of Sciences USA 99(25), 15858–15862" },
        new("UF2003",
            "Principles and Features of Single-Scan Two-Dimensional NMR Spectroscopy",
            "L. Frydman; A. Lupulescu; T. Scherf",
            "2003","10.1021/ja030055b",
            "Desarrollo de los principios de codificación espacial y adquisición ultrafast. Fundamento general, separado de los métodos específicos D–T₂ y SPEN-DOSY posteriores.")
            { Publication="Journal of the American Chemical Society 125(30), 9204–9217" },
        new("UFDT2015",
            "Ultrafast multidimensional Laplace NMR for a rapid and sensitive chemical analysis",
            "S. Ahola; V. V. Zhivonitko; O. Mankinen; G. Zhang; A. M. Kantola; H.-Y. Chen; C. Hilty; I. V. Koptyug; V.-V. Telkki",
            "2015","10.1038/ncomms9363",
            "Referencia directa de ultrafast D–T₂: codificación espacial de difusión y lectura de perfiles mediante CPMG. Es el fundamento publicado del tipo de experimento local 1502, sin atribuir identidad exacta de programas de pulsos.")
            { Publication="Nature Communications 6, 8363" },
        new("UFCHIRP2017",
            "Ultrafast NMR diffusion measurements exploiting chirp spin echoes",
            "S. Ahola; O. Mankinen; V.-V. Telkki",
            "2017","10.1002/mrc.4540",
            "Medidas ultrafast de difusión mediante chirp spin echoes. Relaciona barridos RF, gradientes y codificación espacial; los parámetros concretos se comprueban en cada secuencia.")
            { Publication="Magnetic Resonance in Chemistry 55(4), 341–347" },
        new("TRAIN2014","Trust-region algorithm for the inversion of molecular diffusion NMR data","K. Xu; S. Zhang","2014 (online 2013)","10.1021/ac402698h",
            "Autoría del método original TRAIn. Prime implementa el código recibido en C# con modificaciones documentadas y un operador Laplace separable 2D; esa implementación no atribuye la invención del método al usuario.")
            { Publication="Analytical Chemistry 86(1), 592–599" },
        new("ITAMED2013","Iterative thresholding algorithm for multiexponential decay applied to PGSE NMR data","M. Urbańczyk; D. Bernin; W. Koźmiński; K. Kazimierczuk","2013","10.1021/ac3032004",
            "Método original ITAMeD: penalización L1 y FISTA para ILT de datos PGSE. El repositorio del autor murbanczyk/ITAMeD_python documenta implementaciones 1D y 2D; el script local se conserva con su procedencia propia.")
            { Publication="Analytical Chemistry 85(3), 1828–1833" },
        new("FISTA2009","A Fast Iterative Shrinkage-Thresholding Algorithm for Linear Inverse Problems","A. Beck; M. Teboulle","2009","10.1137/080716542",
            "Autoría del algoritmo general FISTA. La variante C# de Prime incorpora operador separable, no negatividad, reinicio y parada KKT documentados.")
            { Publication="SIAM Journal on Imaging Sciences 2(1), 183–202" },
        new("FISTA2D2017","The inversion of 2D NMR relaxometry data using L1 regularization","X. Zhou; G. Su; L. Wang; S. Nie; X. Ge","2017 (online 2016)","10.1016/j.jmr.2016.12.003",
            "Antecedente publicado específico de inversión Laplace 2D con penalización L1 y FISTA. No se presume reproducción exacta de su implementación.")
            { Publication="Journal of Magnetic Resonance 275, 46–54" },
        new("TRAIN2D2019","Improved Butler–Reeds–Dawson Algorithm for the Inversion of Two-Dimensional NMR Relaxometry Data","G. Su; X. Zhou; L. Wang; X. Wang; P. Yang; S. Nie; Y. Zhang","2019","10.1155/2019/2102343",
            "Antecedente de comparación de TRAIn e ITAMeD en inversión T₁–T₂. El artículo presenta BRDAIn; se cita como contexto bidimensional, no como publicación original de un algoritmo llamado TRAIn2D.")
            { Publication="Mathematical Problems in Engineering, artículo 2102343" },
        new("STEIHAUG1983","The Conjugate Gradient Method and Trust Regions in Large Scale Optimization","T. Steihaug","1983","10.1137/0720042",
            "Subproblema de región de confianza resuelto con gradiente conjugado truncado, utilizado en la adaptación TRAIn2D.")
            { Publication="SIAM Journal on Numerical Analysis 20(3), 626–637" },
        new("NNLS1995","Solving Least Squares Problems","C. L. Lawson; R. J. Hanson","1995 (original 1974)","10.1137/1.9781611971217",
            "Fuente clásica de NNLS. El DOI corresponde a la republicación SIAM de 1995; la primera edición es Prentice-Hall, 1974. El cálculo activo C# tiene modificaciones de álgebra lineal documentadas.")
            { Publication="SIAM, Classics in Applied Mathematics 15" },
        new("NMRGLUE2013","Nmrglue: an open source Python package for the analysis of multidimensional NMR data","J. J. Helmus; C. P. Jaroniec","2013","10.1007/s10858-013-9718-x",
            "Software de lectura/procesado NMR usado para contrastar el cuaderno y la retirada del filtro digital Bruker. La adaptación C# conserva la licencia y los cambios documentados.")
            { Publication="Journal of Biomolecular NMR 55(4), 355–367" },
        new("UFRESTRICT2020","Accelerating Restricted Diffusion NMR Studies with Time-Resolved and Ultrafast Methods","M. Urbańczyk; Y. Kharbanda; O. Mankinen; V.-V. Telkki","2020","10.1021/acs.analchem.0c01523",
            "Aplicación publicada de UF D–T₂ e ITAMeD 2D con FFT espacial y corrección de sensibilidad de bobina. No determina por sí sola la autoría o procedencia exacta del cuaderno local.")
            { Publication="Analytical Chemistry 92(14), 9948–9955" },
        new("SPEN2017","Spatially encoded 2D and 3D diffusion-ordered NMR spectroscopy","L. Guduff; I. Kuprov; C. van Heijenoort; J.-N. Dumez","2017 (online 2016)","10.1039/C6CC09028A",
            "Antecedente directo de SPEN-DOSY para mezclas con resolución química; distinto de la lectura espacial CPMG D–T₂.")
            { Publication="Chemical Communications 53, 701–704" },
        new("SPEN2025","Speedy Component Resolution Using Spatially Encoded Diffusion NMR Data","B. Lorandel; H. Rocha; O. Cazimajou; R. Mishra; A. Bernard; P. Bowyer; M. Nilsson; J.-N. Dumez","2025 (online 2024)","10.1002/mrc.5488",
            "SPEN-DOSY, adaptación de GNAT, comparación SCORE/OUTSCORE y no uniformidad del gradiente. MRC 63, 49–61."),
        new("SPEN2022","Optimisation of spatially-encoded diffusion-ordered NMR spectroscopy for the analysis of mixtures","C. Jacquemmoz; R. Mishra; L. Guduff; C. van Heijenoort; J.-N. Dumez","2022 (online 2021)","10.1002/mrc.5194",
            "Referencia metodológica SPEN-DOSY. No hay datos adicionales descargados de esta publicación.")
            { Publication="Magnetic Resonance in Chemistry 60(1), 121–138" },
        new("UFDEX2020","Ultrafast diffusion exchange nuclear magnetic resonance","O. Mankinen; V. V. Zhivonitko; A. Selent; S. Mailhiot; S. Komulainen; N. L. Prisle; S. Ahola; V.-V. Telkki","2020","10.1038/s41467-020-17079-7",
            "UF-DEXSY: difusión–difusión/intercambio; modalidad distinta de ppm–D y D–T₂.")
            { Publication="Nature Communications 11, 3251" },
        new("UFDEX2022","Sensitive, Efficient and Portable Analysis of Molecular Exchange Processes by Hyperpolarized Ultrafast NMR","Y. Kharbanda; M. Urbańczyk; V. V. Zhivonitko; S. Mailhiot; M. I. Kettunen; V.-V. Telkki","2022","10.1002/anie.202203957",
            "UF-DEXSY en instrumento unilateral, levadura y agua; datos y notebook depositados por los autores."),
        new("GNAT2018","The GNAT: A new tool for processing NMR data","L. Castañar; G. D. Poggetto; A. A. Colbourne; G. A. Morris; M. Nilsson","2018","10.1002/mrc.4717",
            "Contexto de procesamiento NMR/DOSY; GNAT incluido en el ZIP de los autores no es un motor ejecutado automáticamente por Prime."),
        new("SCORE2008","Speedy component resolution: An improved tool for processing diffusion-ordered spectroscopy data","M. Nilsson; G. A. Morris","2008","10.1021/ac7025833",
            "Referencia relacionada con el ejemplo SPEN. SCORE no se presenta como un nuevo motor nativo de Prime."),
        new("OUTSCORE2013","Unmixing the NMR spectra of similar species — vive la difference","A. A. Colbourne; S. Meier; G. A. Morris; M. Nilsson","2013","10.1039/c3cc46228e",
            "Referencia relacionada con SPEN/GNAT; no equiparar OUTSCORE a MF, RAI-S o DOME-S."),
        new("BELRODOR1502LOCAL","Ultrafast D–T₂ · experimento 1502 y código aportado","Aportación local del usuario; no se atribuye autoría bibliográfica","2025","",
            "Datos locales de 20250613_BELRODOR_200K_merge_diff_D2O/1502, adquiridos el 15/06/2025. Las técnicas se apoyan en Ahola et al. (2015/2017), TRAIn de Xu y Zhang (2014), ITAMeD de Urbańczyk et al. (2013) y FISTA de Beck y Teboulle (2009). El conjunto local carece de DOI propio. El cuaderno refiere al experimento 10 de otra carpeta; sus salidas históricas no son del 1502.")
    ];

    /// <summary>
    /// VerifyArchive reads each entry's RelativeArchive and Sha256. An archive path or hash changed
    /// here must match the file installed under the root, or verification throws. Only the last
    /// entry sets LocalOnly; the others leave it at its default.
    /// </summary>
    public static ResearchExample[] Examples { get; } = [
        new("spen-score-2024","SPEN-DOSY · mezclas de dos componentes","SPEN DOSY","SPEN2025","10.5281/zenodo.12916108","CC BY 4.0 · datos; respetar avisos propios del código incluido",
            "spen-score-2024/scorespendosy.zip","9D1D5461B2DC63BFB8F2FDAE0268A7DBDD1DE698053B51CB326EA952D2277B0C",
            "scorespendosy/readme.txt","Bruker original: cafeína/etilenglicol, sacarosa/propanol, butan-2-ol/etanol; controles, secuencias y GNAT modificado. Archivo original sin modificar, 39 761 487 bytes.",
            "Disponible: paquete real, inventario y lectura de metadatos. Reconstrucción EPSI/SPEN requiere ordenar ecos, transformadas y calibración espacial/no uniforme de los autores. NO se importa como una rampa 1D convencional ni genera automáticamente un mapa validado.")
            { MethodReferenceIds=["SPEN2025","SPEN2022","SPEN2017","GNAT2018","SCORE2008","OUTSCORE2013"] },
        new("ultrafast-dexsy-2022","Ultrafast · difusión e intercambio (UF-DEXSY)","Ultrafast diffusion / DEXSY","UFDEX2022","10.5281/zenodo.5560815","CC0 1.0 · datos y análisis depositados",
            "ultrafast-dexsy-2022/DNP_Diffusion_Exchange.zip","98F55DD6083F421F6442706804832B1C31589DC08D0B2E7E0AD55AFD41641005",
            "DNP_Diffusion_Exchange/Readme.txt","Datos UF-DEXSY a 10, 30 y 100 ms de mezcla; CPMG, perfiles de bobina y notebook Analysis.ipynb de los autores. Archivo original sin modificar, 2 547 773 bytes.",
            "Disponible: paquete real, inventario y CSV originales inspeccionables. Necesita kernel 2D, perfil de bobina y procesamiento propio. UF-DEXSY correlaciona difusión e intercambio; es una modalidad distinta del D–T₂ del 1502 y del DOSY ppm–D.")
            { MethodReferenceIds=["UFDEX2022","UFDEX2020"] },
        new("ultrafast-belrodor-1502","Ultrafast local · Belrodor 200k · 1502","Ultrafast espacial CPMG / D–T₂","BELRODOR1502LOCAL","","Uso local · sin licencia pública declarada; no redistribuir ni publicar sin autorización",
            "ultrafast-belrodor-1502/Ultrafast_Belrodor_1502.zip","D2F215161136AFF3C70E01883F8D79D4E86A2795BD0E06B4F7AFE10DD815ECBD",
            "ultrafast-belrodor-1502/README.md","Copia íntegra del experimento 1502: SER, parámetros, programa de pulsos, chirp y pdata; 32 ecos × 128 complejos, ¹H/D₂O, 313,0038 K. Incluye los cuatro archivos Python/cuaderno aportados, instrucciones y un resultado C# de comprobación, separados de los originales.",
            "Experimento local basado en técnicas publicadas de ultrafast D–T₂ y chirp spin echoes. Las referencias de los métodos figuran abajo. Abra el SER extraído en Laboratorio → Datos / I+D → Ultrafast CPMG; TRAIn2D y FISTA C# están disponibles. D exploratoria y T₂ efectivo: b aproximado, perfil uniforme supuesto y controles físicos pendientes.")
            { LocalOnly=true, MethodReferenceIds=["UFDT2015","UFCHIRP2017","UFRESTRICT2020","TRAIN2014","ITAMED2013","FISTA2009","FISTA2D2017","TRAIN2D2019","CPMG1958","STEIHAUG1983","NNLS1995","NMRGLUE2013"] }
    ];

    /// <summary>
    /// Resolves an example's archive against root and returns its absolute path, but only when that
    /// path stays inside root, the file exists and its SHA-256 equals the registered value.
    /// Otherwise it throws, so a returned path is always one whose content matched the catalog when
    /// checked.
    /// </summary>
    public static string VerifyArchive(string root, ResearchExample example)
    {
        // GetFullPath collapses segments such as "..", so the containment check below compares
        // real locations. If RelativeArchive were rooted, Path.Combine would drop root, and the
        // check would then reject the path.
        var full = Path.GetFullPath(Path.Combine(root, example.RelativeArchive));
        // The trailing separator is trimmed and then added back, so "C:\data" and "C:\data\" both
        // become "C:\data\". A sibling such as "C:\database\x.zip" therefore does not pass the
        // prefix test.
        var rootFull = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        // Case is ignored in the prefix test. A path outside root and a missing file raise the
        // same FileNotFoundException, which carries the resolved path.
        if (!full.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase) || !File.Exists(full)) throw new FileNotFoundException("Paquete de ejemplo no disponible. Reinstale el paquete completo o consulte su repositorio de datos.", full);
        var hash = PelbeTor.Core.TraceabilityService.ComputeFileSha256(full);
        // The comparison is ordinal and case-sensitive, so the computed hash must match the
        // registered uppercase hex string exactly. A mismatch raises InvalidDataException rather
        // than returning the path.
        if (hash != example.Sha256) throw new InvalidDataException("El paquete no coincide con el SHA-256 registrado; no se abrirá como original verificado.");
        return full;
    }

    /// <summary>
    /// Lists entries with their uncompressed sizes. Zero-length entries, which include directory
    /// records and empty files, are dropped, as are macOS resource-fork folders and Finder metadata
    /// files. The collection expression builds the array before the using disposes the archive.
    /// Sorting uses the default string comparer, which is culture-sensitive.
    /// </summary>
    public static ExampleFile[] Files(string archive)
    { using var z=ZipFile.OpenRead(archive); return [.. z.Entries.Where(e=>e.Length>0 && !e.FullName.StartsWith("__MACOSX/") && !e.FullName.Contains("/.DS_Store")).Select(e=>new ExampleFile(e.FullName,e.Length)).OrderBy(e=>e.Path)]; }

    /// <summary>
    /// Returns up to 100000 characters of one ZIP entry as text. It accepts only the listed
    /// extensions or exact file names, so scripts, notebooks and HTML inside a package are never
    /// read through it.
    /// </summary>
    public static string ReadText(string archive, string entry)
    {
        // The extension is lower-cased first, so "data.CSV" qualifies as ".csv".
        var ext=Path.GetExtension(entry).ToLowerInvariant();
        // The named files are compared case-sensitively and by file name only, so "pdata/1/procs"
        // passes while "ACQUS" does not. The guard runs before the archive is opened, so a refused
        // entry costs no I/O.
        if (ext is not (".txt" or ".csv" or ".par" or ".md" or ".json") && Path.GetFileName(entry) is not ("acqus"or"procs"or"title"or"acqu2s"or"proc2s"or"spnam0"or"pulseprogram"or"gradient_calib")) throw new InvalidOperationException("Vista de texto sólo para metadatos/CSV; no ejecuta notebooks, scripts ni HTML.");
        using var z=ZipFile.OpenRead(archive);
        // A missing entry becomes FileNotFoundException. StreamReader decodes as UTF-8 unless a
        // byte-order mark selects another encoding.
        using var r=new StreamReader((z.GetEntry(entry)?? throw new FileNotFoundException("Entrada no encontrada.")).Open());
        // The buffer holds one character more than the limit, so a single ReadBlock shows whether
        // the entry is longer. For a 250000-character entry, n is 100001, the first 100000
        // characters are kept and the truncation note is appended. For exactly 100000 characters,
        // n is 100000 and no note is added.
        var buffer=new char[100001]; int n=r.ReadBlock(buffer,0,buffer.Length); return new string(buffer,0,Math.Min(n,100000))+(n>100000?"\n[VISTA PREVIA TRUNCADA · original completo en el ZIP]":"");
    }
}
/// <summary>
/// Detected peak with its position, height, width in ppm and signal-to-noise. Interpretation
/// depends only on Broad; the other fields do not affect the wording.
/// </summary>
public sealed record DetectedPeak(int Index,double Ppm,double Height,double FwhmPpm,double Snr,bool Broad){public string Interpretation=>Broad?"Ancha: compatible con macromolécula, solapamiento o intercambio":"Estrecha: no determina por sí sola una especie";}
/// <summary>
/// One drift result per experiment. ShiftPpm is nullable, so a point can carry a correlation and
/// status without a shift value.
/// </summary>
public sealed record DriftPoint(int Experiment,double? ShiftPpm,double Correlation,string Status);
public static class PrimeScientificReviewSource
{
    /// <summary>
    /// Returns an empty string when Inputs is null or empty, because the property pattern fails on
    /// null. Otherwise each input path is made absolute and the list is sorted ordinally, so the
    /// same files given in any order hash the same. Only the path and Sha256 of each input go into
    /// the hash, tagged with a schema name so a different layout gives a different hash. A relative
    /// path resolves against the current directory, so it can yield a different hash from another
    /// working directory. Duplicate inputs are kept.
    /// </summary>
    public static string OriginalContentHash(PrimeStudy study)=>study.Inputs is {Length:>0} ? PelbeTor.Core.ScientificReliability.Hash(new{schema="prime-original-input-content-v1",inputs=study.Inputs.OrderBy(f=>Path.GetFullPath(f.Path),StringComparer.Ordinal).Select(f=>new{path=Path.GetFullPath(f.Path),f.Sha256}).ToArray()}) : "";
}
