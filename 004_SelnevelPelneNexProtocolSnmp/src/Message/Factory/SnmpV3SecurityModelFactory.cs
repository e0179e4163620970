using Selnevel.PelneNex.Protocol.Snmp.Message.Security;

namespace Selnevel.PelneNex.Protocol.Snmp.Message.Factory
{
  /// <summary>
  /// This class has function which generates DataObject of a Security model
  /// defined in SNMPv3
  /// </summary>
  public class SnmpV3SecurityModelFactory
  {
    /// <summary>
    /// Create Security model defined in SNMPv3
    /// </summary>
    /// <param name="i_securityModel">Security model number</param>
    /// <param name="i_securityParameters">Security parameters as ASN.1-formated byte array</param>
    /// <returns><c>Security model defined in SNMPv3</c> inheriting <c>ISnmpV3SecurityModel</c> interface</returns>
    public ISnmpV3SecurityModel Create(Constants.SecurityModel i_securityModel, byte[] i_securityParameters)
    {
      // Only the user-based model is built; every other model number throws NotSupportedException.
      if (i_securityModel == Constants.SecurityModel.UserbaseSecurityModel)
      {
        return new SnmpV3UserBasedSecurityModel(i_securityParameters);
      }
      else
        throw new System.NotSupportedException();
    }
  }
}
