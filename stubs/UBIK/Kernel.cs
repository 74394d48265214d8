// Stand-in for the workflow host's UBIK.Kernel: a content object, with the Name that argument expressions read.
namespace UBIK.Kernel
{
    public interface IBaseClass
    {
        string Name { get; }
    }

    public class BaseClass : IBaseClass
    {
        public string Name { get; set; }
    }
}
