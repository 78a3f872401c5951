namespace FensaRex {
	/// <summary>The tests' key: its private half, in key.xml, signs the tests' manifests.</summary>
	static class PublicKey {
		public const string Modulus = "qkfrPo0TF+HiTGDrw6ys0Kij9W7rlzmd1k/Jc5IHyTLhuIKhMBF5wWZV2m7vE09cwPEg2e1LpWNHFzEBBA7XbDv05XGaju+5XmhW1OdII9Paa5ng3IA9ZE+SwlXITfmpZLTCyarI+KF6aIEFFDXWo84BUvPlUpwXEOh8DTHpEWOwiu9qEC/zq6wNqjK/dDY9Npi6JUtRF8O/rqbxFbLjC7wUQIVJ44VPFzbiVSGgsASGeXPFZaoJtFIHqe/tu2SWOmnuYnEMpPVYk6xL/uowG1noVsTMU7ChbGyBaKe635ZYJ0d2ekGHYX3EGbUh2QCAE9aDnpE7D30KgrHNj0wVBQ==";
		public const string Exponent = "AQAB";
	}
}
