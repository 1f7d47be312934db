/*
 * Lists the hash algorithms that can be chosen as an authentication type.
 */
namespace AlneNex.Utils
{
	internal enum AuthenticationType
	{
		SHA1,
		SHA256,
		SHA384,
		SHA512,
		MD5
	};
}
