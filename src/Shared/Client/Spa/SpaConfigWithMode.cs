namespace Shared.Client.Spa;

public class SpaConfigWithMode : SpaConfig
{
    public string Mode { get; set; }
}
