namespace CreatePattern.Core
{
    /// <summary>
    /// Объедение для того, чтобы различать тип дефекта линии.
    /// </summary>
    enum LineProblem
    {
        TooShort,
        /// <summary>
        /// Angle at which the line does not repeat within the pattern.
        /// </summary>
        AngleNotRepeating,
        /// <summary>
        /// Lines too close together when repeated.
        /// </summary>
        TooDense
    }
}
