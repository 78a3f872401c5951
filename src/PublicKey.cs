/*
 * Holds a public key as two base64 string constants, a modulus and an exponent.
 */
namespace FensaRex {
	static class PublicKey {
		/// <summary>
		/// Const values are compiled into the code that reads them, so a new key needs those
		/// callers rebuilt.
		/// </summary>
		public const string Modulus = "qpGR0yNERyrW2UfwfgT+dr6yJ5F0Kd2SpKAPsbUXMZVdSgpyil1crI3OfJyAXXy1qTTF5K8HtGBRGJWMqwbsQ1nV0ISbLOxJgZA61fAWga5F4lYyfznuMCM9iResPz53g/Sz1XoZLRu6iDXa8LDg3Ym1BgKPNXkNmPqXXz2i/UZ9LGFddAIMPM40UvwwPQpzm6PT4N5rYWSfDIkHQQ+qGnP1c5n/ls7HU94TpiqpREw2w9qDh3JNRyZqBsfLgKMywp4fvX1ujztH1dOeEOXboT8P8L1zj+iVt8lyNTitiHTJ9KeP9cea06xOosEF1TolCUlfwfK5vYZPOscbzY2Y2mV79Re0zCkvQjeYlz6fGuAxJ+hVN/fafA/zS54UR9yPUQUWrCWL2+wRZsMnTd94jJZT8NJtHOHPsN8hcOHQrVjHqvcYmjT+xCb5zopPB0j9BprRocukjZAMeI5zQIvhy+LpMsR0dcOtBWw1XuiyaViEpuW/XYvJrXGQW5QIP/8z";
		public const string Exponent = "AQAB";
	}
}
