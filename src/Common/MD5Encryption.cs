using System.Text;
using System.Security.Cryptography;

namespace DALRITRO.Common
{
    /// <summary>
    /// MD5加密类
    /// </summary>
    public class MD5Encryption
    {
        /// <summary>
		/// MD5 加密
		/// </summary>
		/// <param name="strSource">要加密的字符串</param>
		/// <returns></returns>
		public static string MD5Encrypt(string strSource)
		{
			// Defaults to the 16-character form.
			return MD5Encrypt(strSource, 16);
		}

		/// <summary>
		/// 字符 MD5 加密
		/// </summary>
		/// <param name="strSource">要加密的字符串</param>
		/// <param name="length">16 或 32 值之一，其它则采用 .net 默认方式加密</param>
		/// <returns></returns>
		public static string MD5Encrypt(string strSource, int length)
		{
            // UTF-8 gives ASCII text the same bytes as ASCII and every other character its own.
            // A null string fails here.
            return MD5Encrypt(Encoding.UTF8.GetBytes(strSource), length);
        }

        /// <summary>
        /// 字符 MD5 加密
        /// </summary>
        /// <param name="bytes">要加密的字符串</param>
        /// <param name="length">16 或 32 值之一，其它则采用 .net 默认方式加密</param>
        /// <returns></returns>
        public static string MD5Encrypt(byte[] bytes, int length) {
            StringBuilder builder = new StringBuilder();
            MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();
            byte[] data = md5.ComputeHash(bytes);

            // 16 takes the middle 8 hash bytes (indices 4 to 11) as 16 hex digits. 32 takes all 16
            // bytes as 32 digits. Any other length also gives all 32 digits.
            if (length == 16) {
                for (int i = 4; i < 12; ++i)
                    builder.Append(data[i].ToString("X2"));
            } else if (length == 32) {
                for (int i = 0; i < 0x10; ++i)
                    builder.Append(data[i].ToString("X2"));
            } else {
                for (int i = 0; i < data.Length; ++i)
                    builder.Append(data[i].ToString("X2"));
            }
            
            return builder.ToString();
        }
    }
}
