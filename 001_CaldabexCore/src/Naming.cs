/*
 * Returns the fixed strings of the licence check: the data folder and marker file names, the
 * service's relative paths, the JSON field names and values of its answers, the refusal codes it
 * may send, and the text the user sees for each outcome.
 */
namespace Caldabex.Core;

/// <summary>The names Licensing uses: its folder and marker file, the licence service's paths,
/// JSON fields and values, and the messages the user sees.</summary>
public static class Naming
{
    public static string DataFolder() => "Caldabex";
    public static string Marker() => "trial.marker";
    public static string UnknownDevice() => "unknown-device";

    public static string PathLicenseRegister() => "/v1/license/register";
    public static string PathLicenseStatus() => "/v1/license/status";
    public static string PathSales() => "/v1/sales";

    public static string FieldStatus() => "status";
    public static string FieldError() => "error";
    public static string FieldCustomer() => "customer";
    public static string FieldSalesUrl() => "sales_url";
    public static string FieldUrl() => "url";
    public static string StatusOk() => "ok";
    public static string ValueTrue() => "true";
    public static string EmptyValue() => "";
    public static string PrefixHttps() => "https://";

    /// <summary>
    /// Each code has an Err text of the matching name, so limit_reached pairs with ErrLimitReached;
    /// ErrUnknown has no code of its own.
    /// </summary>
    public static string CodeRevoked() => "revoked";
    public static string CodeMachineMismatch() => "machine_mismatch";
    public static string CodeUnknownKey() => "unknown_key";
    public static string CodeLimitReached() => "limit_reached";

    public static string ErrRevoked() => "This licence key has been revoked.";
    public static string ErrMachineMismatch() => "This licence key is registered to another computer.";
    public static string ErrUnknownKey() => "This licence key is not known.";
    public static string ErrLimitReached() => "This licence key has been registered on too many computers.";
    public static string ErrUnknown() => "The licence could not be registered.";
    public static string KeyUnrecognized() => "Please enter a licence key.";
    /// <summary>
    /// These last two texts cover a service that could not be reached and an answer that could not
    /// be parsed, apart from the coded refusals above.
    /// </summary>
    public static string ServiceUnexplained() => "The licence service could not be reached. Please check the connection and try again.";
    public static string ServiceResponseInvalid() => "The licence service sent an answer that could not be read.";
}
