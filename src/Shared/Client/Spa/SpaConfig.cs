namespace Shared.Client.Spa;

public class SpaConfig
{
    private const string BuiltInName = "builtin";

    public string Name { get; set; }

    public string Key { get; set; }

    public static SpaConfig BuiltIn()
    {
        return new SpaConfig { Name = BuiltInName };
    }

    public override bool Equals(object obj)
    {
        return obj is SpaConfig other && GetType() == other.GetType() && Name == other.Name && Key == other.Key;
    }

    public override int GetHashCode()
    {
        return HashCode.Combine(Name, Key);
    }
}
