/*
 * Checks two SyvaTro helpers against independent evidence. The iButton cipher's output is compared
 * byte for byte with a local RC4 routine and then decrypted back to the original. The identity
 * validator runs on xunit's own assemblies, System.Reflection.Metadata and freshly emitted
 * assemblies, one of them altered after signing. Its Write output is captured by swapping
 * Console.Out around the call.
 */
using System;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using System.Security.Cryptography;
using System.Text;
using SyvaTro;
using Xunit;

namespace Pritatro.Common.Tests
{
    public class WinCryptoTests
    {
        // RC4 as the Base provider derives it: 5 bytes of MD5(key text), 11 zero salt bytes.
        static byte[] Rc4(byte[] data)
        {
            byte[] md5 = MD5.Create().ComputeHash(Encoding.ASCII.GetBytes("KEY_TEXT_PLACEHOLDER"));
            // The 16-byte key holds the first 5 MD5 bytes; bytes 5 to 15 stay zero and form the
            // salt the comment above describes.
            var key = new byte[16];
            Array.Copy(md5, key, 5);
            var s = new byte[256];
            for (int i = 0; i < 256; i++) s[i] = (byte)i;
            // Key scheduling: j sums state and key bytes modulo 256 through the & 255 mask, and
            // each position is swapped once.
            for (int i = 0, j = 0; i < 256; i++)
            {
                j = (j + s[i] + key[i % 16]) & 255;
                byte t = s[i]; s[i] = s[j]; s[j] = t;
            }
            // A clone leaves the caller's plain array untouched for the later comparison with the
            // decrypted bytes.
            var result = (byte[])data.Clone();
            // Each output byte is XORed with the state entry at s[i]+s[j] modulo 256; XOR is its
            // own inverse, so the same routine also decrypts.
            for (int k = 0, i = 0, j = 0; k < result.Length; k++)
            {
                i = (i + 1) & 255; j = (j + s[i]) & 255;
                byte t = s[i]; s[i] = s[j]; s[j] = t;
                result[k] ^= s[(s[i] + s[j]) & 255];
            }
            return result;
        }

        [Fact]
        public void IButtonPasswordIsRc4UnderTheDerivedKey()
        {
            var ibtn = new AcpIBtnEncyptDecrpt();
            foreach (string text in new[] { "a", "secret", "a longer iButton password 1234" })
            {
                byte[] plain = Encoding.ASCII.GetBytes(text), encrypted, back;
                ibtn.Encrypt(plain, out encrypted);
                Assert.Equal(Rc4(plain), encrypted);
                ibtn.Decrypt(encrypted, out back);
                Assert.Equal(plain, back);
            }
        }

        [Fact]
        public void StrongNameCheckComparesSignedKeys()
        {
            var validator = new AcpAssemblyIdentityValidator();
            // xunit's assemblies share one key; System.Reflection.Metadata has Microsoft's
            Assembly xunit = typeof(Assert).Assembly, xunitCore = typeof(FactAttribute).Assembly;
            Assembly other = Assembly.LoadFrom(Path.Combine(Path.GetDirectoryName(xunit.Location), "System.Reflection.Metadata.dll"));
            Assembly unsigned = typeof(AcpEncryptDecrypt).Assembly;
            // A matching key gives true; a different key, or an unsigned assembly in either
            // argument position, gives false.
            Assert.True(validator.ValidateAssemblyIdentities(xunit, xunitCore));
            Assert.False(validator.ValidateAssemblyIdentities(xunit, other));
            Assert.False(validator.ValidateAssemblyIdentities(xunit, unsigned));
            Assert.False(validator.ValidateAssemblyIdentities(unsigned, xunit));

            // Three assemblies signed with a throw-away key; the third has one byte of its code changed after signing
            var key = new StrongNameKeyPair(new RSACryptoServiceProvider(1024).ExportCspBlob(true));
            // A GUID-named temp folder keeps these file names from clashing with those of earlier
            // runs.
            string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
            var signed = new Assembly[3];
            for (int i = 0; i < 3; i++)
            {
                var name = new AssemblyName("Signed" + i) { KeyPair = key };
                AssemblyBuilder builder = AppDomain.CurrentDomain.DefineDynamicAssembly(name, AssemblyBuilderAccess.Save, dir);
                TypeBuilder type = builder.DefineDynamicModule(name.Name, name.Name + ".dll").DefineType("T", TypeAttributes.Public);
                ILGenerator il = type.DefineMethod("F", MethodAttributes.Public | MethodAttributes.Static, typeof(int), Type.EmptyTypes).GetILGenerator();
                // The constant gives a findable byte pattern, because ldc.i4 is stored as opcode
                // 0x20 followed by its four operand bytes.
                il.Emit(OpCodes.Ldc_I4, 0x5A5A5A5A);
                il.Emit(OpCodes.Ret);
                type.CreateType();
                builder.Save(name.Name + ".dll");
                string file = Path.Combine(dir, name.Name + ".dll");
                byte[] bytes = File.ReadAllBytes(file);
                if (i == 2)
                {
                    // BitConverter.ToString writes three characters per byte, so the match index
                    // divided by 3 is the byte index of 0x20, and +1 moves to the first operand
                    // byte, where XOR 1 turns 5A into 5B.
                    bytes[BitConverter.ToString(bytes).IndexOf("20-5A-5A-5A-5A") / 3 + 1] ^= 1;
                    File.WriteAllBytes(file, bytes);
                }
                // Loading from disk makes the validator see the saved file, including the altered
                // one.
                signed[i] = Assembly.LoadFrom(file);
            }
            Assert.True(validator.ValidateAssemblyIdentities(signed[0], signed[1]));
            // signed[2] has the same public key but a signature that no longer matches its bytes.
            Assert.False(validator.ValidateAssemblyIdentities(signed[0], signed[2]));

            var output = new StringWriter();
            TextWriter console = Console.Out;
            // The finally block restores the real console even if Write throws.
            Console.SetOut(output);
            try { validator.Write("check"); }
            finally { Console.SetOut(console); }
            Assert.Contains("Caller has no strong Name", output.ToString());
        }
    }
}
