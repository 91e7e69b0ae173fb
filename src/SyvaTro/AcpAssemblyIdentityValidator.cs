using System;
using System.Reflection;
using System.Collections;
using System.Security.Policy;
using System.Runtime.InteropServices;

namespace SyvaTro
{
    /// <summary>
    /// This class encapsulates methods to check the identity of the calling assembly.
    /// </summary>
    public class AcpAssemblyIdentityValidator
    {
        /// <summary>
        /// Using the string this method is invoked from.
        /// </summary>
        /// <param name="Input_str">Input String from calling assemlby</param>
        public void Write(string Input_str)
        {
            Assembly callingAssembly = Assembly.GetCallingAssembly();
            Assembly executingAssembly = Assembly.GetExecutingAssembly();

            Console.WriteLine(callingAssembly.FullName);

            if (ValidateAssemblyIdentities(executingAssembly, callingAssembly))
            {
                Console.WriteLine("Caller validated successfully");
            }
            else
            {
                // Reached whenever any check in ValidateAssemblyIdentities fails, not only when
                // the caller is unsigned.
                Console.WriteLine("Caller has no strong Name");
            }
        }

        /// <summary>
        /// Verifies that the caller is signed with the same strong name as the executing assembly.
        /// </summary>
        /// <param name="execAssm"></param>
        /// <param name="caller"></param>
        /// <returns></returns>
        public bool ValidateAssemblyIdentities(Assembly execAssm, Assembly caller)
        {
            // initialization, by default return false.
            bool bValidated = false;
            // Checks run in order and stop at the first failure: both assemblies carry StrongName
            // evidence, the caller's file signature verifies, the public key tokens match, and
            // finally the full public keys match.
            StrongName execAssmSn = null;
            StrongName callerSn = null;

            // Short-circuit: the caller's evidence is never examined when the executing assembly
            // has no strong name.
            if (IsAssemblySigned(execAssm, out execAssmSn) &&
                IsAssemblySigned(caller, out callerSn))
            {
                bool verified = false;

                // Verification is done on the caller's file at Location. Forcing it on means a
                // verification-skip setting does not bypass the signature check.
                if (StrongNameSignatureVerificationEx(caller.Location, 
                                                      true, 
                                                      ref verified) &&
                                                      ArePublicKeyTokensEqual(execAssm, caller))
                {
                    bValidated = (ArePublicKeysEqual(execAssm, caller));
                }
            }

            return bValidated;
        }

        /// <summary>
        /// Checks if assembly is signed.
        /// </summary>
        /// <param name="assm"></param>
        /// <param name="sn"></param>
        /// <returns></returns>
        private bool IsAssemblySigned(Assembly assm, out StrongName sn)
        {
            sn = null;
            bool isSigned = false;

            // A null assembly counts as unsigned, and sn stays null.
            if (assm != null)
            {
                // for each evidence element associated with the executing assembly
                IEnumerator execEvidenceEnumerator = assm.Evidence.GetHostEnumerator();
         
                while (execEvidenceEnumerator.MoveNext())
                {
                    object curEvidence = execEvidenceEnumerator.Current;

                    // Compares the type name as text. The first StrongName found ends the search.
                    if (curEvidence.GetType().FullName == "System.Security.Policy.StrongName")
                    {
                        // Keep a record of this strong name object for later comparison.
                        sn = (StrongName)curEvidence;
                        isSigned = true;
                        break;
                    }
                }
            }

            return isSigned;
        }

        /// <summary>
        /// Checks if tokens are equal.
        /// </summary>
        /// <param name="execAssm"></param>
        /// <param name="caller"></param>
        /// <returns></returns>
        private bool ArePublicKeyTokensEqual(Assembly execAssm, Assembly caller)
        {
            byte[] execPubKeyToken = execAssm.GetName().GetPublicKeyToken();
            byte[] callerPubKeyToken = caller.GetName().GetPublicKeyToken();
            // Arrays of different length are unequal without looping. Otherwise every byte must
            // match.
            bool isTokenEqual = true;

            // proceed only if both pub key tokens are of the same length
            if (execPubKeyToken.Length == callerPubKeyToken.Length)
            {
                // iteratively compare individual bytes
                for (int i = 0; i < execPubKeyToken.Length; i++)
                {
                    if (execPubKeyToken[i] != callerPubKeyToken[i])
                    {
                        // break if atleast one byte is not equal
                        isTokenEqual = false;
                        break;
                    }
                }
            }
            else
                isTokenEqual = false;

            return isTokenEqual;
        }

        /// <summary>
        /// Checks if publickeys are equal.
        /// </summary>
        /// <param name="execAssm"></param>
        /// <param name="caller"></param>
        /// <returns></returns>
        private bool ArePublicKeysEqual(Assembly execAssm, Assembly caller)
        {
            // A matching token alone is not accepted because a token is only an 8-byte hash of the
            // key, so the full key bytes are compared as well.
            byte[] execPubKey = execAssm.GetName().GetPublicKey();
            byte[] callerPubKey = caller.GetName().GetPublicKey();

            bool isPublicKeyEqual = true;

            // proceed only if both pub key  are of the same length
            if (execPubKey.Length == callerPubKey.Length)
            {
                // iteratively compare individual bytes
                for (int i = 0; i < execPubKey.Length; i++)
                {
                    if (execPubKey[i] != callerPubKey[i])
                    {
                        // break if atleast one byte is not equal
                        isPublicKeyEqual = false;
                        break;
                    }
                }
            }
            else
                isPublicKeyEqual = false;

            return isPublicKeyEqual;
        }

        /// <summary>
        /// Defines StrongName Verification method to check validity of asseblies.
        /// Refer mscoree.dll.
        /// </summary>
        [DllImport("mscoree.dll", CharSet=CharSet.Unicode)]
        [return: MarshalAs(UnmanagedType.U1)]
        private static extern bool StrongNameSignatureVerificationEx(
                                                string wszFilePath,
                                                [MarshalAs(UnmanagedType.U1)] bool fForceVerification,
                                                [MarshalAs(UnmanagedType.U1)] ref bool pfWasVerified);
    }
}
