// Stand-in for the workflow host's UBIK.Injection: the MEF contract that plug-ins export.
namespace UBIK.Injection
{
    public interface IUbikPlugin
    {
    }
}
