using System.Diagnostics;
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
            // The caller is the first method on the stack outside SyvaTro: SyvaTro's own static constructors call this.
            Assembly self = Assembly.GetExecutingAssembly();
            foreach (StackFrame frame in new StackTrace().GetFrames())
            {
                MethodBase method = frame.GetMethod();
                // Frames with no method or no declaring type are skipped rather than treated as
                // the caller.
                if (method != null && method.DeclaringType != null && method.DeclaringType.Assembly != self)
                {
                    return new AcpAssemblyIdentityValidator().ValidateAssemblyIdentities(self, method.DeclaringType.Assembly);
                }
            }
            // Returns false when every frame belongs to this assembly.
            return false;
        }
    }
}
