namespace VelneNia.Data
{
    public enum SHORTCUT_TYPE
    {
        Bar,
        Menu,
        Other
    }
}
