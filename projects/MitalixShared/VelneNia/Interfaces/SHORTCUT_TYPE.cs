namespace VelneNia.Interfaces
{
    /// <summary>
    /// Take a look at the different areas that Mitalix can supporting adding shortcuts to 
    /// </summary>
    public enum SHORTCUT_TYPE { Bar = 0, Menu = 1, Other = 2 }
}
