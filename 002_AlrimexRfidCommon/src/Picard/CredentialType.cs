namespace Alrimex.Rfid.Common.Picard;

/// <summary>
/// Specifies how the Picard botton battery holder should format card data
/// </summary>
public enum CredentialType
{
    /// <summary>
    /// Formatts the RFID card data as binary data
    /// </summary>
    Binary = 0,
    /// <summary>
    /// Formatts the RFID card data as an UUID string
    /// </summary>
    Uuid = 1
}
