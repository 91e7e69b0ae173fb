using System.Reflection;
using SyvaTro;

namespace AcpUtility
{
    /// <summary>
    /// Checks that the assembly calling into SyvaTro carries the same strong name as SyvaTro.
    /// </summary>
    public static class AssemblyValidator
    {
        public static bool IsCallerAuthorized()
        {
            return new AcpAssemblyIdentityValidator().ValidateAssemblyIdentities(Assembly.GetExecutingAssembly(), Assembly.GetCallingAssembly());
        }
    }
}
