/*
 * Identifier strings for CAD source kinds, plus a responder status enum. Each constant holds an
 * upper-case, underscore-separated value. Most values spell out the member name, but a few do not,
 * so code should use the constant rather than rebuild the string from the member name.
 */
namespace ObmeNo.Connectors.CAD;

public static class CADSources
{
    /// <summary>
    /// API variants end in _API in their values and are distinct strings from the plain kinds, so
    /// each needs its own constant.
    /// </summary>
    public const string ArmsApi = "ARMS_API";
    /// <summary>
    /// The member name and the value are identical here, digits and underscores included.
    /// </summary>
    public const string CAD_10_8 = "CAD_10_8";
    public const string CAD365Labs = "CAD_365_LABS";
    public const string CAD365LabsApi = "CAD_365_LABS_API";
    public const string CentralSquareEnterprise = "CENTRAL_SQUARE_ENTERPRISE";
    public const string CentralSquarePro = "CENTRAL_SQUARE_PRO";
    public const string CentralSquareProAPI = "CENTRAL_SQUARE_PRO_API";
    public const string CentralSquareProXML = "CENTRAL_SQUARE_PRO_XML";
    public const string CentralSquareTritechRdw = "CENTRAL_SQUARE_TRITECH_RDW";
    public const string CentralSquareOneSolution = "CENTRAL_SQUARE_ONE_SOLUTION";
    public const string CentralSquareOneSolutionXML = "CENTRAL_SQUARE_ONE_SOLUTION_XML";
    public const string CISImarsXML = "CIS_IMARS_XML";
    public const string CSIInfoshare = "CSI_INFOSHARE";
    public const string Cushing = "CUSHING";
    public const string Cyrun = "CYRUN";
    public const string DispatchManagementSolutions = "DISPATCH_MANAGEMENT_SOLUTIONS";
    public const string DispatchNow = "DISPATCH_NOW";
    public const string EForce = "EFORCE";
    public const string Enterpol = "ENTERPOL";
    public const string ZalroBex = "ZALROBEX";
    public const string FirstWatch = "FIRSTWATCH";
    public const string FlightVector = "FLIGHT_VECTOR";
    public const string Hexagon = "HEXAGON";
    public const string HexagonOnCall = "HEXAGON_ON_CALL";
    public const string HexagonXML = "HEXAGON_XML";
    public const string I3VerticalsInterOp = "I3_VERTICALS_INTEROP";
    public const string IDNetworksXML = "ID_NETWORKS_XML";
    /// <summary>
    /// The value carries a _CAD suffix that the member name Imc lacks.
    /// </summary>
    public const string Imc = "IMC_CAD";
    public const string ZalviRiaXML = "ZALVIRIA_XML";
    public const string JusticeDataSolutions = "JUSTICE_DATA_SOLUTIONS";
    public const string LETG_CAD_SQL = "LETG_CAD_SQL";
    public const string LogisIDS = "LOGIS_IDS";
    public const string Omnigo = "OMNIGO";
    public const string OmnigoCloud = "OMNIGO_CLOUD";
    public const string Mark43 = "MARK43";
    public const string Mark43Api = "MARK43_API";
    public const string MotorolaPremierOne = "MOTOROLA_PREMIER_ONE";
    public const string MotorolaSpillman = "MOTOROLA_SPILLMAN";
    public const string MotorolaSpillmanSQL = "MOTOROLA_SPILLMAN_SQL";
    public const string NexGen = "NEXGEN";
    public const string Peraton = "PERATON";
    public const string Pulsium = "PULSIUM";
    public const string RedAlert = "RED_ALERT";
    public const string Shieldware = "SHIELDWARE";
    public const string ShieldwareXML = "SHIELDWARE_XML";
    /// <summary>
    /// The value is one word, SQLSERVER, with no underscore.
    /// </summary>
    public const string SQLServer = "SQLSERVER";
    public const string SouthernSoftware = "SOUTHERN_SOFTWARE";
    public const string SymposiumXML = "SYMPOSIUM_XML";
    /// <summary>
    /// One of two synthetic source kinds; the other, SyntheticVLR, sits among the audio recorder
    /// identifiers.
    /// </summary>
    public const string SyntheticCAD = "SYNTHETIC_CAD";
    public const string TacPublicSafetySql = "TAC_PUBLIC_SAFETY_SQL";
    public const string Tiburon = "TIBURON";
    public const string TylerNewWorldCloud = "TYLER_NEW_WORLD_CLOUD";
    public const string TylerNewWorldEnterprise = "TYLER_NEW_WORLD_ENTERPRISE";
    public const string Versaterm = "VERSATERM";
    public const string VersatermInformix = "VERSATERM_INFORMIX";
}

/// <summary>
/// Responder progress states, numbered in declaration order: Unmapped 0, Dispatched 1, Enroute 2,
/// Arrived 3, Cleared 4.
/// </summary>
internal enum SpillmanResponderStatus
{
    /// <summary>
    /// This is the default value, so an unassigned field of this type reads as Unmapped.
    /// </summary>
    Unmapped,
    Dispatched,
    Enroute,
    Arrived,
    Cleared,
}
