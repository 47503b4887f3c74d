// Stand-in for ASP.NET Identity 2 (Microsoft.AspNet.Identity, not served on NuGet here):
// its password hash, in Identity 2's format: base64(0x00 | 16-byte salt | PBKDF2-SHA1 subkey of 32 bytes, 1000 rounds).
using System;
using System.Security.Cryptography;

namespace Microsoft.AspNet.Identity
{
    /// <summary>
    /// Static and internal with a bool result here, whereas Identity's PasswordHasher is a public
    /// class implementing IPasswordHasher whose check returns a PasswordVerificationResult.
    /// </summary>
    internal static class PasswordHasher
    {
        private const int Rondas = 1000, LargoSal = 16, LargoClave = 32;

        public static string HashPassword(string password)
        {
            using (var derivador = new Rfc2898DeriveBytes(password, LargoSal, Rondas))
            {
                var salida = new byte[1 + LargoSal + LargoClave];
                Buffer.BlockCopy(derivador.Salt, 0, salida, 1, LargoSal);
                Buffer.BlockCopy(derivador.GetBytes(LargoClave), 0, salida, 1 + LargoSal, LargoClave);
                return Convert.ToBase64String(salida);
            }
        }

        public static bool VerifyHashedPassword(string hashedPassword, string password)
        {
            if (hashedPassword == null || password == null) return false;
            var guardado = Convert.FromBase64String(hashedPassword);
            if (guardado.Length != 1 + LargoSal + LargoClave || guardado[0] != 0) return false;
            var sal = new byte[LargoSal];
            Buffer.BlockCopy(guardado, 1, sal, 0, LargoSal);
            using (var derivador = new Rfc2898DeriveBytes(password, sal, Rondas))
            {
                var calculada = derivador.GetBytes(LargoClave);
                var diferencia = 0;
                for (var i = 0; i < LargoClave; i++) diferencia |= calculada[i] ^ guardado[1 + LargoSal + i];
                return diferencia == 0;
            }
        }
    }
}
