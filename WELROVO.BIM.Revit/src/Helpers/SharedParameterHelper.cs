/*
 * Maps a fixed set of shared parameter names to a Guid and a value-type label, and answers lookups
 * by name. Both lookup methods read the same static dictionary, which is built once when the class
 * is first used, and both throw when a name is absent, so callers must pass one of the listed keys
 * exactly as written. The two constants name entries that are also in the table, so callers can
 * look those up without repeating the string literals.
 */
namespace WELROVO.BIM.Revit.Helpers;

/// <summary>
/// The only state is the table below, and nothing here writes to it after it is built, so every
/// call reads the same unchanging dictionary.
/// </summary>
public static class SharedParameterHelper
{
    /// <summary>
    /// Looks the name up in the table and returns only the Guid half of the matching entry.
    /// Matching is ordinal and case-sensitive because the dictionary uses the default string
    /// comparer: "BoltsDiameter" finds its entry, while "boltsdiameter" or "plate_Material" does
    /// not and reaches the throw below.
    /// </summary>
    public static Guid GetParameterGuidByName(string name)
    {
        // TryGetValue finds the entry in a single lookup, and on success result holds the (Guid,
        // Type) tuple. A null name makes the dictionary itself throw ArgumentNullException before
        // this check can report anything.
        if (!ParameterGuidCache.TryGetValue(name, out var result))
        {
            // Any name that is not a key is reported as ArgumentNullException, carrying the
            // parameter name "name" and a message that includes the requested text. Because
            // ArgumentNullException derives from ArgumentException, a caller catching either type
            // handles this failure.
            throw new ArgumentNullException(nameof(name), $"Parameter guid not found for name: {name}");
        }

        // Returns the Guid that was parsed when the table was built. Each Guid.Parse ran once
        // during type initialization, so no parsing happens on a call.
        return result.Guid;
    }

    /// <summary>
    /// Uses the same lookup and failure behaviour as GetParameterGuidByName but returns the entry's
    /// type label. The only labels in the table are "string", "integer" and "double", all lower
    /// case. For example, "BoltsDiameter" yields "double", "HorizNoBolts" yields "integer" and
    /// "BoltsMaterial" yields "string". Callers that compare the label must use these exact
    /// spellings.
    /// </summary>
    public static string GetParameterTypeByName(string name)
    {
        // Each method does its own lookup, so a caller that needs both the Guid and the type label
        // searches the dictionary twice.
        if (!ParameterGuidCache.TryGetValue(name, out var result))
        {
            // Raises the same exception type, parameter name and message text as the Guid lookup,
            // so a caller can handle failures from both methods in one place.
            throw new ArgumentNullException(nameof(name), $"Parameter guid not found for name: {name}");
        }

        // Type is the second tuple element, a plain string label rather than a .NET type. Nothing
        // here checks that a value stored in the parameter matches it.
        return result.Type;
    }
    
    /// <summary>
    /// This value is also a key in the table below, so
    /// GetParameterGuidByName(ConnectionStatusParameterName) resolves to an entry. As a const it is
    /// copied into calling assemblies at compile time, so changing it requires rebuilding those
    /// callers, and the table key must change with it or lookups through the constant will throw.
    /// </summary>
    public const string ConnectionStatusParameterName = "ObneTix_Status";
    
    /// <summary>
    /// Like the status constant, this value is a table key. It is a different key from the plain
    /// "FramingCondition" entry, which has its own Guid, so the two names return different Guids.
    /// </summary>
    public const string ConnectionFramingConditionParameterName = "ObneTix_FramingCondition";

  /// <summary>
  /// The collection initializer fills the table once during type initialization. A repeated key
  /// would make Add throw, and the class would then fail with TypeInitializationException on first
  /// use, so every name must stay unique. Guid.Parse accepts upper- and lower-case hex alike, so
  /// entries written in either case parse the same way. Keys mix PascalCase and snake_case, and
  /// callers must match each one exactly as written.
  /// </summary>
  private static readonly Dictionary<string, (Guid Guid, string Type)> ParameterGuidCache = new()
    {
        { "Guid", (Guid.Parse("44b9d7b4-6399-4801-97ba-7cf74f51f881"), "string") },
        { "SecondaryMemberIfcGuid", (Guid.Parse("0103af50-9cb0-49db-a442-916fcb0ac586"), "string") },
        { "SecondaryMemberRevitGuid", (Guid.Parse("c4b97e7a-64c1-4206-abe3-3a28e8628d13"), "string") },
        { "SecondaryMemberWELROVOGuid", (Guid.Parse("6b4c5415-8877-4079-a553-00309521f70f"), "string") },
        { "DefinitionNumber", (Guid.Parse("a1f97493-7735-45ae-a3a3-3ab364ff9b4d"), "integer") },
        { "PrimaryMemberRevitGuid", (Guid.Parse("2835a09d-97de-415e-93f3-c80fda03d908"), "string") },
        { "FramingCondition", (Guid.Parse("608028af-ed9e-4f5a-aa63-88fa75985850"), "string") },
        { "PrimaryMemberIfcGuid", (Guid.Parse("1c2628c8-8901-4b02-b6e2-bf56eab9af9d"), "string") },
        { "PrimaryMemberWELROVOGuid", (Guid.Parse("6bc5e15c-e14a-4278-a7d7-facf00dc272c"), "string") },
        { "AdditionalPlateHeight", (Guid.Parse("0e1529db-3291-4fe5-8921-1d4fe961af72"), "double") },
        { "AdditionalPlateLength", (Guid.Parse("046d02c3-7ff5-4f6a-99ca-8a4c60b83e0a"), "double") },
        { "AdditionalPlateOffset", (Guid.Parse("ea01f39f-d11a-4c1d-b4bb-57c91240bb83"), "double") },
        { "AdditionalPlateThickness", (Guid.Parse("e5c968f9-d8bf-4be8-b4c7-ab2b1ef6451f"), "double") },
        { "Alignment", (Guid.Parse("461fd71c-d0f4-4206-a26b-99f5d4637e09"), "integer") },
        { "BeamEnd", (Guid.Parse("9d1de320-f40a-407a-9986-897a016ebfe9"), "integer") },
        { "BoltsAlignment", (Guid.Parse("b31a7829-2814-4331-b152-52d50c9bb6a1"), "integer") },
        { "BoltsDiameter", (Guid.Parse("6f0f0731-66d6-4712-b800-bf1526b656e6"), "double") },
        { "BoltsMaterial", (Guid.Parse("00c9fc10-d11a-4d0b-a600-d00c9b5eaf68"), "string") },
        { "BoltsSet", (Guid.Parse("ade9ddb3-4dc1-42b2-9ec8-612bfa52e845"), "string") },
        { "BoltsStagger", (Guid.Parse("bfea2093-e325-420e-8bac-332e1d5fec7a"), "integer") },
        { "BoltsStandard", (Guid.Parse("3d08d49b-ad3b-466b-a29d-674d050195cb"), "string") },
        { "BottomChamferType", (Guid.Parse("fd87c368-e68f-48b4-b0f1-d486932585de"), "integer") },
        { "BottomChamferVal1", (Guid.Parse("d6262684-3cb2-447f-9254-cebabf8bd871"), "double") },
        { "BottomChamferVal2", (Guid.Parse("db22bf13-fabd-4ef9-9d4c-b77d38d6f85d"), "double") },
        { "BottomCope", (Guid.Parse("7ddc558e-d0cc-4832-aadd-865848ba9c1d"), "integer") },
        { "BottomCopeDepth", (Guid.Parse("80dd6ee8-17de-4133-b118-f8bf3261d04f"), "double") },
        { "BottomCopeLength", (Guid.Parse("de525e6e-946e-41e5-9d52-ffa359eeddab"), "double") },
        { "BottomCopeRadius", (Guid.Parse("14113c16-4aa5-43e2-8d3d-e4f82d542fd0"), "double") },
        { "BottomCopeSetting4Depth", (Guid.Parse("367bd412-5c1f-467a-b305-951824a27365"), "integer") },
        { "BottomCopeSetting4Length", (Guid.Parse("2600f2f9-2d54-4b82-a407-24977564445a"), "integer") },
        { "BottomCopeSide", (Guid.Parse("38b03533-b9f4-4bd0-bd6a-b7368d11e9b8"), "integer") },
        { "ChamferHeight", (Guid.Parse("01234718-6fca-4237-a624-fb6f29457e54"), "double") },
        { "ChamferWidth", (Guid.Parse("3daa3147-1f26-4975-be37-068f03aff051"), "double") },
        { "ChangeSide", (Guid.Parse("1979643c-bd3e-4007-b0ca-a0d606cd463c"), "integer") },
        { "ColumnStiffCornerFinish", (Guid.Parse("3f6900e5-3ed5-4a46-983f-1dcca803c474"), "integer") },
        { "ColumnStiffCornerSize", (Guid.Parse("23cc7781-1c87-4f36-8338-891a5f8d2aaf"), "double") },
        { "ColumnStiffFlangeGap", (Guid.Parse("2356175b-7c21-4935-9df6-bccc01d40295"), "double") },
        { "ColumnStiffSide", (Guid.Parse("c82083b0-2487-45f2-a8e9-773c91e87657"), "integer") },
        { "ColumnStiffThick", (Guid.Parse("55250367-d3ee-4112-8d45-6d89a790aa92"), "double") },
        { "ColumnStiffWebGap", (Guid.Parse("6804bdfa-53ae-43dc-bfeb-7ec8900f26f6"), "double") },
        { "ColumnStiffWidthType", (Guid.Parse("0d40778c-2724-4334-9f9c-9a18286f4e80"), "integer") },
        { "ColumnStiffWidthValue", (Guid.Parse("fe19c665-a6b8-4d4a-b1b6-a6daca989524"), "double") },
        { "ConnectOnOtherSide", (Guid.Parse("42486361-15a1-4332-ac3f-c028c7099087"), "integer") },
        { "ContourGap", (Guid.Parse("cd1f349b-8194-4d8f-9358-12fd639d0928"), "double") },
        { "ContourParallel", (Guid.Parse("50fd7383-4222-40f5-aa38-2329913ed4c1"), "integer") },
        { "CopeAlignment", (Guid.Parse("0d9536fa-feb8-463f-b747-b64dec9e06f9"), "integer") },
        { "CopeOrientation", (Guid.Parse("4b9826e6-5081-470c-96b8-66ce7c30b7d9"), "integer") },
        { "CornerFinish", (Guid.Parse("d09d9484-2a2d-4bcb-84e1-d9f4a099b5e9"), "integer") },
        { "CornerSize", (Guid.Parse("ba8b91a7-3daa-4102-ba8a-41eee6970f6e"), "double") },
        { "CreateAdditionalPlate", (Guid.Parse("c76f7a97-1682-4474-aaf8-a99ae1aedb57"), "integer") },
        { "CreateChamferAtCorner", (Guid.Parse("ce3a8077-b4d4-432f-861b-853f12809c04"), "integer") },
        { "CreateColumnStiff", (Guid.Parse("7ccaf1f2-56fc-41a8-b07d-96961522850a"), "integer") },
        { "CreateMarking", (Guid.Parse("3985138f-d203-4a19-9809-697688156a97"), "integer") },
        { "CreatePunchMarks", (Guid.Parse("dc1d9ae4-647f-4233-886d-611f0bc634e9"), "integer") },
        { "CreateStiffener", (Guid.Parse("5ab9a6db-b33f-49ca-a274-c6ab2fc63508"), "integer") },
        { "CutBack", (Guid.Parse("572ead9e-3bf4-42da-b0db-28e0326fd5ea"), "double") },
        { "CutBackDirection", (Guid.Parse("61e14bba-f909-4ed8-85e3-3e6a43a2f582"), "integer") },
        { "CutBackLayout", (Guid.Parse("c2d78342-bc61-451a-be16-01bd859533ce"), "integer") },
        { "CutParallel", (Guid.Parse("a92291a9-42bd-486e-b47c-113db95b41ad"), "integer") },
        { "DistanceFromOuterEdge", (Guid.Parse("9e35be34-ee83-4007-8092-c9742a72a13b"), "double") },
        { "ExtensionIntoMain", (Guid.Parse("19b370a5-d5cc-4448-8284-6ee514052220"), "double") },
        { "FlangeGap", (Guid.Parse("bbbfe921-77eb-4485-8e63-1a20d0cefae0"), "double") },
        { "FlangeGapAsPlate", (Guid.Parse("2991fe03-b8eb-4042-a539-49360f9f654f"), "integer") },
        { "FlangeGapColAsPlate", (Guid.Parse("65f77d6b-dd2b-4796-9d46-64189c87b47d"), "integer") },
        { "FlangeGapOtherSide", (Guid.Parse("9b71faed-178f-49c2-a6c8-c39c73b4be6f"), "double") },
        { "FullPlate", (Guid.Parse("9ee804a6-16fd-47f8-a7fe-c168a968ac20"), "integer") },
        { "Gr1NoLines", (Guid.Parse("ddf3eaae-51d3-4eba-9eb6-8235ba63a972"), "integer") },
        { "Gr1VertIntermedDist", (Guid.Parse("ee66ae2a-63b2-4dd8-9c47-8f896f3696a2"), "double") },
        { "Gr1VertStartDist", (Guid.Parse("6dcf0766-5573-4bb0-822e-4a314afb86d6"), "double") },
        { "Gr2NoLines", (Guid.Parse("d17dbebe-13e6-4c1d-829b-9456ca51bd1b"), "integer") },
        { "Gr2VertIntermedDist", (Guid.Parse("71bdbd25-b13c-4d0b-9b4f-5c9895204548"), "double") },
        { "Gr2VertStartDist", (Guid.Parse("2dbcc5ee-2f22-423e-89e7-b2d00d9f26ad"), "double") },
        { "HoleToleranceBeam", (Guid.Parse("8c4679af-fcd2-4e50-88a9-56d29822487e"), "double") },
        { "HoleTolerancePlate", (Guid.Parse("f2d404e4-cac3-47e3-ba50-a7e51ec591a3"), "double") },
        { "HoleToleranceType", (Guid.Parse("77676eb2-bde0-4478-879a-767ed9368772"), "integer") },
        { "HorizEdgeDistEnd", (Guid.Parse("05bf96d3-d945-4bf1-bd68-964f50b0dcc7"), "double") },
        { "HorizEdgeDistStart", (Guid.Parse("da95eceb-9850-4880-b4ed-48cc9ea25866"), "double") },
        { "HorizIntermedDist", (Guid.Parse("53858d33-186f-4717-a51f-6e8b030543a1"), "double") },
        { "HorizLayout", (Guid.Parse("8764d474-383b-4dee-847c-4332a38729a0"), "integer") },
        { "HorizNoBolts", (Guid.Parse("62431812-8a3a-44f8-8245-3a9fa699067b"), "integer") },
        { "InvertBolts", (Guid.Parse("68b0a2f5-2b9f-4e28-a201-63998cf911a1"), "integer") },
        { "LeftIsNoLongerLeft", (Guid.Parse("303fbe70-5b79-4237-91e6-56c37d52a284"), "integer") },
        { "LowerSideHoriz", (Guid.Parse("1dbdce6d-ad9e-49c5-a3f6-4303bc7485e6"), "integer") },
        { "MainBent", (Guid.Parse("b61e946a-f6e4-4d88-a267-963a4a53362a"), "integer") },
        { "MountingCut", (Guid.Parse("2c1ceb13-a70e-4f18-b4ae-5a176c22a797"), "integer") },
        { "NewStiffenerDefaults", (Guid.Parse("b1cd5a97-1494-4e98-bd6c-5a705a46d530"), "integer") },
        { "NoChamfers", (Guid.Parse("f7b49b96-c6a7-4b6a-9f27-9b598f4a10d6"), "integer") },
        { "Number", (Guid.Parse("7f72ade0-6726-4820-83a4-d52bc80b4117"), "integer") },
        { "Offset", (Guid.Parse("c8e8bc5f-5524-47c3-9844-83306ef5a8ef"), "double") },
        { "OutsideChamferHeight", (Guid.Parse("cbdd9f3a-6374-4cc5-a0e8-d28548f11854"), "double") },
        { "OutsideChamferWidth", (Guid.Parse("973e3c7d-604f-4713-a9af-2c49b9b7098c"), "double") },
        { "ParallelAtSecBeam", (Guid.Parse("e9d1ff00-d374-4f93-a7d8-945cc6a31289"), "integer") },
        { "PerpColumnStiff", (Guid.Parse("b6c29bb2-d204-4b17-989c-d58f47c64dcb"), "integer") },
        { "PerpStiffener", (Guid.Parse("41ddf5a9-99d5-4e17-b5bf-4f748f736761"), "integer") },
        { "PlInnerCornersRadius", (Guid.Parse("52f5258c-464a-4034-b2bd-c6d851595556"), "double") },
        { "PlateCornerFinish", (Guid.Parse("f9292c3a-00e5-4e29-9a93-2aabded5f691"), "integer") },
        { "PlateCornerSize", (Guid.Parse("7cc6fb5e-db0c-45ea-bf91-e2944942840e"), "double") },
        { "PlateDimensions", (Guid.Parse("169ea31e-b24d-4929-b21a-476eae9e46b7"), "integer") },
        { "PlateGap", (Guid.Parse("5715a979-0f0f-4911-b5f7-0ae31844728e"), "double") },
        { "PlateHeight", (Guid.Parse("a861fb42-0ea4-439f-889e-7e2040b97570"), "double") },
        { "PlateLength", (Guid.Parse("1cd3f2c3-c468-44fc-95f8-51e9feaaf885"), "double") },
        { "PlateThickness", (Guid.Parse("f6def57e-9225-4ff3-b304-dd08540fe72b"), "double") },
        { "PlateType", (Guid.Parse("c560decb-834d-4f06-b03d-ef80d1746e5d"), "integer") },
        { "PunchMarksDiameter", (Guid.Parse("ae7948d7-5fb4-4744-9734-b12c66b23dc0"), "double") },
        { "PunchMarksPlacement", (Guid.Parse("bcb1dca8-c883-4159-bf08-b618377689c1"), "integer") },
        { "RoundSlotEnd", (Guid.Parse("dc6aea44-3cf0-435d-bfb0-4b826b03741b"), "integer") },
        { "SameForStiffener", (Guid.Parse("8d92e405-8d73-418a-a3c3-f63704c013b4"), "integer") },
        { "ShearFlangeGap", (Guid.Parse("da31408b-f5e2-4bdd-a2b8-c4f718cfb180"), "double") },
        { "ShearWebGap", (Guid.Parse("7910ba12-416b-4407-89d0-b4efb5046ecf"), "double") },
        { "SlopedPlateShape", (Guid.Parse("5663808f-b345-41ab-8a15-a5644a3a4709"), "integer") },
        { "SlotDirection", (Guid.Parse("3f307b86-ded0-4844-8ac1-001389427f76"), "integer") },
        { "SlotLength", (Guid.Parse("243db1bc-3ecc-404a-901e-2f2bc9c89a35"), "double") },
        { "SlotOffset", (Guid.Parse("6a3c09e8-4309-402f-ac3e-541fa83a9c42"), "double") },
        { "SlottedPart", (Guid.Parse("097ec3cb-9ab2-4c99-921c-e28d50ee7ce1"), "integer") },
        { "StiffBottomOffset", (Guid.Parse("3226a697-ddc5-4d7e-8676-90af24f32a27"), "double") },
        { "StiffThick", (Guid.Parse("21520760-573a-4a0e-9adc-a8ea7dd5b138"), "double") },
        { "StiffTopOffset", (Guid.Parse("64b31952-0333-4153-9932-026184f46e47"), "double") },
        { "StiffTotal", (Guid.Parse("28652ebc-e5c5-4a18-a938-9202d3039541"), "double") },
        { "StiffWeldFlangeThick", (Guid.Parse("69a262bb-e3d8-49ba-99f9-2790109731d6"), "double") },
        { "StiffWeldFlangeType", (Guid.Parse("1d846fe9-ff7a-4caa-975a-d6aed300d87a"), "integer") },
        { "StiffWeldWebThick", (Guid.Parse("962bc51d-de04-47a8-bfe0-dc9f4cebb8a6"), "double") },
        { "StiffWeldWebType", (Guid.Parse("72a9cee0-8298-4902-8a91-919a2778406c"), "integer") },
        { "StiffWidthType", (Guid.Parse("7178ebf6-1783-44f0-a35f-7b03e20208e2"), "integer") },
        { "StiffWidthValue", (Guid.Parse("e77a8c2c-6509-42b2-9640-1bb3569d704b"), "double") },
        { "StraightWebCut", (Guid.Parse("82bf60a9-d6a5-4e32-847b-6ad5fc33fbae"), "integer") },
        { "TopBottom", (Guid.Parse("699fc773-6068-4f1a-94fa-d01bbde56c76"), "integer") },
        { "TopChamferType", (Guid.Parse("edc92fd5-df39-42eb-ba77-21861dd5666b"), "integer") },
        { "TopChamferVal1", (Guid.Parse("89ed1e0b-7f21-40dd-9e36-b65da95372c2"), "double") },
        { "TopChamferVal2", (Guid.Parse("c88a3da3-0991-43fe-9d04-f550cb1b3bd7"), "double") },
        { "TopCope", (Guid.Parse("a8f7f514-e0ec-48e0-9cea-f24ef3130754"), "integer") },
        { "TopCopeDepth", (Guid.Parse("c77c8cf7-6199-40af-87ec-a6ccdd7d860d"), "double") },
        { "TopCopeLength", (Guid.Parse("6e29b1c5-321d-4617-90ee-fe2aed851335"), "double") },
        { "TopCopeRadius", (Guid.Parse("0a85a6fb-16d8-4f45-9168-8477ee9ff9d3"), "double") },
        { "TopCopeSetting4Depth", (Guid.Parse("06653036-1687-4ff4-9152-2322118582fc"), "integer") },
        { "TopCopeSetting4Length", (Guid.Parse("6c957d65-7099-4a80-9692-21412c2e40f2"), "integer") },
        { "TopCopeSide", (Guid.Parse("4192e0bc-05ce-4aee-93da-d1221727c577"), "integer") },
        { "TopDir4CopeIsSameAsZAxisBeam", (Guid.Parse("11619a85-553e-4c64-a020-9b7ba2923e2b"), "integer") },
        { "UpperSideHoriz", (Guid.Parse("6b3395d1-16e6-42c5-b84e-4e4010381284"), "integer") },
        { "UseNewBehaviorForStraightWebCut", (Guid.Parse("9d841721-12aa-4417-9600-94edd339350a"), "integer") },
        { "VertEndDist", (Guid.Parse("9806639d-1965-4266-855a-2ea8599e3a01"), "double") },
        { "VertLayout", (Guid.Parse("15c547b8-41a3-47c3-af68-8eb3f073e0be"), "integer") },
        { "VertSetOutDist", (Guid.Parse("b08f1733-fb3b-4ea3-8678-c1bc08ab831a"), "double") },
        { "WebGap", (Guid.Parse("842da24b-abd0-4bb2-96df-a7feedb189af"), "double") },
        { "WebGapAsPlate", (Guid.Parse("89a234f2-2c10-4654-a59a-1e3e081338c1"), "integer") },
        { "WebGapColAsPlate", (Guid.Parse("14e3843b-6fe0-4414-97ee-940592e245df"), "integer") },
        { "WeldLengthIfNoBolts", (Guid.Parse("a1595a86-50a4-4fb5-bd22-c5240020daef"), "double") },
        { "WeldLocationMainFlange", (Guid.Parse("10b25d1d-d1e5-482b-b3a6-27bf9683b6c2"), "integer") },
        { "WeldLocationMainWeb", (Guid.Parse("f3738eb6-c848-4a19-9527-929ea8bf138e"), "integer") },
        { "WeldLocationToSecBeam", (Guid.Parse("b8054c6c-6401-46ac-a73e-d5123b05f34a"), "integer") },
        { "WeldThickAtSecBeam", (Guid.Parse("6ffd8f63-74c5-4824-8a40-1221d31f399c"), "double") },
        { "WeldThickMainFlange", (Guid.Parse("bbbdce4a-6a3d-44dd-ac7e-de7aa7e25d69"), "double") },
        { "WeldThickMainWeb", (Guid.Parse("d90489ac-e53c-46f8-a6b3-76e8bf7b4b84"), "double") },
        { "WeldThicknessAdditionalPlate", (Guid.Parse("ce95abd3-515f-4177-8955-48ae1df133f6"), "double") },
        { "plate_material", (Guid.Parse("3c0eb2bd-9961-4765-a839-37a110d4ea33"), "string") },
        { "weld_type", (Guid.Parse("c6d48cd9-4c06-484e-bcf0-9ca54c70a981"), "string") },
        { "Location", (Guid.Parse("7563b77a-20a7-4490-ae28-09d4c3536440"), "string") },
        { "ObneTix_Status", (Guid.Parse("500142f3-ea6e-4e49-b494-7a68c27950b5"), "string") },
        { "ObneTix_FramingCondition", (Guid.Parse("163E2092-C7EC-4C08-B0DF-8028CE67D5F3"), "string") }
    };
}
