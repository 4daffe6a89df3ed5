/// <summary>
/// Holds fixed build values: a network identity string and the RSA public key, in XML form, that
/// LauncherUpdate.Parse checks release signatures with. Static fields describe the current release,
/// and Main prints Sequence and Hash after reading a manifest or looking up the latest one.
/// </summary>
static class Build {
    public const string NetworkIdentity="26bc56cf1581bda74b7974e3a90db797e483b5f66bf027edc99349912e44dfce";
    public const string PublicKey="<RSAKeyValue><Modulus>6YTCpa6faeM9j88HuD922MxlyRoruQYjXAYq/FYHgdtwbyub/GxlAqC0xLX4uJ1TAP23cb3q79Ii/gJCqcQjk9IdeONa+X+dXCtS3sFG7nysMalR0lYfVFTIskx5VDo+PWXUo8DNueFENgUnw2IBgdkIMSAG3oiuvmG0ETT0qcGSo/iIctaq49of7er/n2bdKoB58nE4o6QvBlFlCrGhM2AhXT+nU72oVmMSeCvC7FeRMgZA3UuSqaOWIRdLjihQGNbUKk+BN/hjmZNpRWvj4q5pckO6TP9xfX9dosQSuw2Cf+yOL8CBfFDD2fX0sASNXYFILKeRTUQqRtx79/V+yTOiHeuklC84Jc2OXuZj7KiACPzbcAZp8s7ETbyIAZn/gN5wx24AygmbqisfSAHBeZS75lZ7aqJFA40ZovQFvIcvrD2fkZWDVwiDhhZNhdrs9SzDKrQTJZeb7XzuzPd1ez+g7hnFE7nbwsHwjRinXcpJ8pSLQY/2G/fUj2opQY4x</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
    public static string Url;
    public static string Hash;
    public static string Files;
    public static string Version;
    public static long Bytes;
    public static long Sequence;
}
