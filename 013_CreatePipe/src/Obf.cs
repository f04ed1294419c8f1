namespace CreatePipe
{
    // The Create Pipe command and dialog texts are not in this code base. Each accessor returns
    // its own name so the callers build and run.

    /// <summary>
    /// Texts of the Create Pipe command and its dialog. Its table is not in this code base.
    /// </summary>
    internal static class Obf
    {
        public static string DoNotActivateProject() => nameof(DoNotActivateProject);
        public static string Activate3DForPlacement() => nameof(Activate3DForPlacement);
        public static string UseProjectionOperate() => nameof(UseProjectionOperate);
        public static string PointCloudNotFound() => nameof(PointCloudNotFound);
        public static string ImportPointCloudFirst() => nameof(ImportPointCloudFirst);
        public static string EscToFinishPipe() => nameof(EscToFinishPipe);
        public static string DoneActionText() => nameof(DoneActionText);
        public static string PipeTypeNotFound() => nameof(PipeTypeNotFound);
        public static string LoadPipeFirst() => nameof(LoadPipeFirst);
        public static string CannotGenerateIns() => nameof(CannotGenerateIns);
        public static string RecheckAlignmentIns() => nameof(RecheckAlignmentIns);
        public static string CannotCreateBillboard() => nameof(CannotCreateBillboard);
        public static string RetryPointSelectionIns() => nameof(RetryPointSelectionIns);
        public static string PipeFailedBillboard() => nameof(PipeFailedBillboard);
        public static string MissingSelectionMessage() => nameof(MissingSelectionMessage);
        public static string DialogTitle() => nameof(DialogTitle);
    }
}
