namespace VelneNia.Interfaces {
    public enum BrowserName { Unknown, IE, MicrosoftEdge, Chrome, Firefox, Generic }
}
