/*
 * Gathers the constant settings the rest of the tool reads: a version string, the base address for
 * releases, and a pinned certificate held as base64 text, alongside an enum listing each run mode.
 * Nothing here has behaviour or state; the class is static and every value is a compile-time
 * constant, so any change needs a rebuild.
 */

namespace HomesteadUpdater
{
    internal static class Config
    {
        public const string AppVersion = "1.0.0";

        /// <summary>
        /// The address has no trailing slash, so anything joined onto it must supply its own
        /// separator.
        /// </summary>
        public const string ReleaseBaseUrl = "https://releases.example";

        // Public cert (DER), base64-encoded end to end.
        public const string PinnedCertB64 =
            "MIIEPjCCAqagAwIBAgIUThR5exw73Xo+hAsOI3ompM86fX0wDQYJKoZIhvcNAQELBQAwHDEaMBgG"
          + "A1UEAwwRaG9tZXN0ZWFkLXJlbGVhc2UwHhcNMjYxMjE0MDgzNzUyWhcNMzYxMjExMDgzNzUyWjAc"
          + "MRowGAYDVQQDDBFob21lc3RlYWQtcmVsZWFzZTCCAaIwDQYJKoZIhvcNAQEBBQADggGPADCCAYoC"
          + "ggGBAOITbfBpyHn0vVPz+EflM1WOvL1LpzInZuJZMoOglTKWBs07MdJaPSV5O5MJaN2632VVdaC2"
          + "6tpsj9CV7Qi0FG6HpYf7rb98+fyG5kqRHDyVg6VACM8zHtfTmxaza+DhJKHJL0If/HwbpQWS1vCz"
          + "DdwNbEtkQITE4aKskKZsxJjSzfjlK+zh5nMYk9AVNLSwRdnE71QjOa2pkauJQ0jvqT6QQ63agZ8R"
          + "WQuQBiA4tmEzMJoEQg4EhKeyNadKSMngcFF+LwJwrEUr9j/L9b/wYGjCM03GXRTBgkZu8Z6tmWT2"
          + "6VEdLdrMqObkeFeT8y/qI7z9bOHaNhMHcYXjz4v3BZa+AKHrbqGowuRET+uqyYCxgiptwHvS87pa"
          + "pOMYjlscM/77HND21N3JXH7NhOqVqX7x2spHfmsLflss79BWB5qRzuUq39SovkDgf3FQPvmD5mbG"
          + "7njJTuw9X3Lf6ajbkIThhNyzexlgwywfIqV61CfeaYyRjVQtrtRmSPVY+r7c0wIDAQABo3gwdjAd"
          + "BgNVHQ4EFgQUe4OcBpEMIprBrIsujyJ1FUWYunswHwYDVR0jBBgwFoAUe4OcBpEMIprBrIsujyJ1"
          + "FUWYunswDwYDVR0TAQH/BAUwAwEB/zAOBgNVHQ8BAf8EBAMCB4AwEwYDVR0lBAwwCgYIKwYBBQUH"
          + "AwMwDQYJKoZIhvcNAQELBQADggGBAMFFxckc7gL6DTP6rDj57GTyhdJzxZSoLmUnKydZuaPwr80b"
          + "BOj2Up/dlAz5PslWR3+EEs/BSBnRzpJplEKof9RvNc0QV+gJv0M6eJxZ1eitEvBb0Er9JrRMkwOH"
          + "EDsHYWBTb+TlAqJr04EodcwyLFgK9CAeOxxGonlzEspRMlRRXjK6nig7lG4wrlvFoLIw2Lp9OHZR"
          + "DkcEMfgAbH4iQ5k/0+V7QoQYJoYoWmfS5Pgo/iDq2eyI7HTJo+86jKDDQ8pa50FlNvQysaDmYelb"
          + "PPwZTtuXUXVOlZr/1mBWm+9jKd2bDicxp/JuJM5/656DfXmwCngnElCYhhXt6Pnthe32HS/3MZqq"
          + "HIToDa6eiuVXwh5DfX0+QnYv1JnHTEG3qG9uIry3UVFggHEpa1MYSALvEUWN3zH4YlvtB3yRui8V"
          + "/iyQVeyMVDZk2n0nsEpDStP1O6spEIJ8O82IMgpoZFeGS0OcF9QxGD5ufy/hp5QJNStXlnkJOWrI"
          + "pVpsfJVbng==";
    }

    /// <summary>
    /// Gui is the first member and so has the value zero, which makes it the default of any Mode
    /// field left unassigned.
    /// </summary>
    internal enum Mode
    {
        Gui,
        Version,
        SelfTest,
        Check,
        Install,
        Revert,
        CheckUpdater,
        ApplyUpdater
    }
}
