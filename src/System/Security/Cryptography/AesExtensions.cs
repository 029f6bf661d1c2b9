/*
 * Extension methods that set or read cipher mode and padding; setters require an AesManaged, while
 * getters accept any SymmetricAlgorithm.
 */
using System.Security.Cryptography;
namespace System.Security.Cryptography {
public static class AesExtensions {
        public static void setMode(this AesManaged m, CipherMode c){
            m.Mode = c;
        }
        public static void setPadding(this AesManaged m, PaddingMode p){
            m.Padding = p;
        }
        /// <summary>
        /// Taking the base type lets the getters work on any algorithm instance.
        /// </summary>
        public static System.Security.Cryptography.CipherMode getMode(this SymmetricAlgorithm m){
            return m.Mode;
        }
        public static System.Security.Cryptography.PaddingMode getPadding(this SymmetricAlgorithm m){
            return m.Padding;
        }
    }
}
