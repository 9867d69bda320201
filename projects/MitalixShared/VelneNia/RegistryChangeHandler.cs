namespace VelneNia {
    public delegate void RegistryChangeHandler(object sender);
}
