/*
 * Holds shared constants: a name and number for the generic connection, plus UdaName keys for
 * framing condition and status at end 1 and end 2.
 */
namespace WELROVO.BIM.Core.Utility
{
  public static class ConnectionStatusMapper
  {
    public const string GenericConnectionName = "ObneTix Generic Connection";
    public const int GenericConnectionNumber = 0;

    public const string ObneTixFramingConditionEnd1UdaName = "P_CONAIFRAMCONEND1";
    public const string ObneTixFramingConditionEnd2UdaName = "P_CONAIFRAMCONEND2";
    public const string ObneTixStatusEnd1UdaName = "P_CONAISTATUSEND1";
    public const string ObneTixStatusEnd2UdaName = "P_CONAISTATUSEND2";
  }
}
