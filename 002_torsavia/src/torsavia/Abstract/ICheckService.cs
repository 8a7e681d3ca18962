/*
 * Environment checks: CheckCef also returns error text through errors, while CheckRuntime returns
 * only a bool.
 */
namespace torsavia.Abstract
{
    public interface ICheckService
    {
        bool CheckCef(out string errors);
        bool CheckRuntime();
    }
}
