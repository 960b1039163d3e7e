// Stand-in for the programming system's SDK (security settings): a key the user
// assigns in the job, known to the algorithm by the handle of its HSM object.
namespace DataIO.Viper.DriverInterface.Driver.SpecialFeature;

public enum SecurityDataUser
{
    Initiator
}

public class KeySpecialFeature
{
    public KeySpecialFeature(SecurityDataUser user, bool required)
    {
    }

    public string UseCaseTemplateKey { get; set; }

    /// <summary>HSM object handle; the empty GUID while no key is assigned.</summary>
    public string Handle { get; set; } = "00000000-0000-0000-0000-000000000000";
}
