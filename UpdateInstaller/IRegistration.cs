/// <summary>
/// Contract for reading and writing string values by string key.
/// </summary>
internal interface IRegistration
{
    string Read(string key);
    void Write(string key, string value);
}
