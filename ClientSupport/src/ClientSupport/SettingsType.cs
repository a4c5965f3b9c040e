namespace ClientSupport
{
    // Where RegistrySettings keeps its values: the user's hive for the tray, the machine's for the service.
    enum SettingsType
    {
        Application,
        Service,
    }
}
