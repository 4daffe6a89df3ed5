// Stand-in for public_build.cs in local runs and tests (built with -p:LocalBuild=true): the maker's signing key and home
// network can't be had here, so PublicKey is the public half of stubs/standin-key.xml and NetworkIdentity is the SHA-256 of
// the network-identity file that the stand-in update server (stubs/UpdateServer.cs) publishes.
static class Build {
    public const string NetworkIdentity="9d8f2a471e4c6600fcf8342c89d602f359b96fa9d484cad0e6d7b3b300d1d6e8";
    public const string PublicKey="<RSAKeyValue><Modulus>pLHEREjmCrj/U6UBWyYVgH6qBXdubqSztIrtOJxEhfAKpe3KOLd9U4Fj76dQNG0Xz1BsPchE2xCkmVlozltRL6J/5C2cPnAdw9heAdU9sKobRzXZHOs+8HzEWhHmEKtf5d6tzNLdtWo4q7pvktwoYdgrUhUwG14kewiskO03zNGKW85c6+31cVvIUEYHefdiRx++V7u4cYZsoLWouB2LMte7u8+Ng8TgHUzw0tJYo2yJjJpLeSct2CvgQzHzCpkfNwp4Z6zBORoshNLbWDq9yjumBDhZJk/vYBgHgGAYJPtuAS+OulFvdbL6t+FKFQKm2Fwbalkg19tdv713yP5Hq9RJ2yfjqlT6FIshZLaGXvuoWUgTOZFe3GQRn5Xg8agxw3afcjW7Yv2lJgATQT81IFGwBqh/w3kbUS2rOJdIDNOwgieMaVpBFZAvPqGxdMPJv4mYgZr5vdbCcNDI2m5Bu+x6OVavJ0K4MH2+1FQzbgh+/V+PPZGK27xSEGTLJVFP</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
    public static string Url;
    public static string Hash;
    public static string Files;
    public static string Version;
    public static long Bytes;
    public static long Sequence;
}
