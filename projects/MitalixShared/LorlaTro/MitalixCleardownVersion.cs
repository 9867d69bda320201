/*
 * Defines two enums: the cleardown versions and the policy types that configuration can target.
 */
namespace LorlaTro
{

    public enum MitalixCleardownVersion
    { 
        Container,
        Entry,
        EntryEx
    }

    public enum MitalixPolicyType
    {
        IE,
        Edge,
        UniversalApps,
        Chrome,
        Firefox,
        Favorites,
    }
}
