namespace RalveTor.Licensing
{
    // The licensing texts (server paths, JSON keys, hash parts, Windows query texts) are not in
    // this code base. Each accessor returns its own name so the callers build and run; the real
    // table replaces this file in a release build.

    /// <summary>
    /// The licensing string table. Its texts are not in this code base: each accessor returns its
    /// own name.
    /// </summary>
    internal static class Strings
    {
        public static string ActivatePath() => nameof(ActivatePath);

        public static string ActivationIdKey() => nameof(ActivationIdKey);

        public static string AddinVersionKey() => nameof(AddinVersionKey);

        public static string BaseBoardKey() => nameof(BaseBoardKey);

        public static string BaseBoardQuery() => nameof(BaseBoardQuery);

        public static string ClientKey() => nameof(ClientKey);

        public static string CodeKey() => nameof(CodeKey);

        public static string DetailsKey() => nameof(DetailsKey);

        public static string DeviceIdProperty() => nameof(DeviceIdProperty);

        public static string DiskIndexProperty() => nameof(DiskIndexProperty);

        public static string DiskQueryPrefix() => nameof(DiskQueryPrefix);

        public static string DiskQuerySuffix() => nameof(DiskQuerySuffix);

        public static string ErrorKey() => nameof(ErrorKey);

        public static string GuardReportPath() => nameof(GuardReportPath);

        public static string GuardUndoPath() => nameof(GuardUndoPath);

        public static string HashPrefix() => nameof(HashPrefix);

        public static string HashSeparator() => nameof(HashSeparator);

        public static string JsonMediaType() => nameof(JsonMediaType);

        public static string LatestAddinVersionKey() => nameof(LatestAddinVersionKey);

        public static string LatestVersionPath() => nameof(LatestVersionPath);

        public static string MachineGuidKey() => nameof(MachineGuidKey);

        public static string MachineGuidRegistryPath() => nameof(MachineGuidRegistryPath);

        public static string MachineGuidValueName() => nameof(MachineGuidValueName);

        public static string MachineKey() => nameof(MachineKey);

        public static string MachineNameKey() => nameof(MachineNameKey);

        public static string PartitionQueryPrefix() => nameof(PartitionQueryPrefix);

        public static string PartitionQuerySuffix() => nameof(PartitionQuerySuffix);

        public static string Placeholder01() => nameof(Placeholder01);

        public static string Placeholder02() => nameof(Placeholder02);

        public static string Placeholder03() => nameof(Placeholder03);

        public static string Placeholder04() => nameof(Placeholder04);

        public static string Placeholder05() => nameof(Placeholder05);

        public static string Placeholder06() => nameof(Placeholder06);

        public static string Placeholder07() => nameof(Placeholder07);

        public static string Placeholder08() => nameof(Placeholder08);

        public static string Placeholder09() => nameof(Placeholder09);

        public static string Placeholder10() => nameof(Placeholder10);

        public static string Placeholder11() => nameof(Placeholder11);

        public static string Placeholder12() => nameof(Placeholder12);

        public static string Placeholder13() => nameof(Placeholder13);

        public static string RefreshPath() => nameof(RefreshPath);

        public static string ReleasePath() => nameof(ReleasePath);

        public static string ReportKey() => nameof(ReportKey);

        public static string RevitYearKey() => nameof(RevitYearKey);

        public static string SerialNumberProperty() => nameof(SerialNumberProperty);

        public static string ServerTimeKey() => nameof(ServerTimeKey);

        public static string StatusPath() => nameof(StatusPath);

        public static string SystemDiskKey() => nameof(SystemDiskKey);

        public static string TakeoverKey() => nameof(TakeoverKey);

        public static string UndoKey() => nameof(UndoKey);

        public static string UserAgentPrefix() => nameof(UserAgentPrefix);

        public static string UserAgentSeparator() => nameof(UserAgentSeparator);

        public static string UserAgentSuffix() => nameof(UserAgentSuffix);
    }

    /// <summary>
    /// Product defaults whose texts are not in this code base: each returns its own name.
    /// </summary>
    internal static class LicensingDefaults
    {
        public const string ProductCode = nameof(ProductCode);
    }

    /// <summary>
    /// Web page paths whose texts are not in this code base: each returns its own name.
    /// </summary>
    internal static class WebPaths
    {
        public const string License = nameof(License);

        public const string TrialLicense = nameof(TrialLicense);
    }
}
