/*
 * Enum values are sent as numbers in the mail JSON, where From is 0.
 */
namespace evreLor;

public enum enuAddressType
    {
    From,
    To
    }

public enum enuSendMethod
    {
    OnsiteServer
    }

public enum enuPriorityLevel
    {
    Normal
    }
