/*
 * Holds one address with its display name and type; HumanReadable gives "Name (address)", or just
 * the address when the display name is blank.
 */
namespace evreLor;

public class EmlAddress
    {
    public string EmailAddress { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public enuAddressType AddressType { get; set; } = enuAddressType.To;

    public string HumanReadable()
        {
        string strEmlAdd = string.Empty;

        if (string.IsNullOrWhiteSpace(this.DisplayName))
            {
            strEmlAdd = this.EmailAddress;
            }
        else
            {
            strEmlAdd = $"{this.DisplayName} ({this.EmailAddress})";
            }

        return strEmlAdd;
        }
    }
