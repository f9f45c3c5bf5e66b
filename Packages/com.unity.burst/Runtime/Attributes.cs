namespace Unity.Burst
{
    /// <summary>
    /// Controls floating-point optimizations related to precision.
    /// </summary>
    public enum FloatMode
    {
        /// <summary>
        /// Default mode - equivalent to <see cref="FloatMode.Fast"/>.
        /// </summary>
        Default,

        /// <summary>
        /// With "Strict" mode Burst will restrict its optimizations to align its results with the expected
        /// results of strict IEEE 754 arithmetic on floating-point values, which adheres to C# language guarantees.
        /// With this mode, Burst will not vectorize floating-point calculations as this would affect the precision.
        /// (On AArch64 it is still possible to see a combine a multiplication and addition into a fused multiply-add
        ///  instruction). By default HDR math functions are compiled to have equal ULP characterstics as System
        ///  implementations.
        /// </summary>
        Strict,

        /// <summary>
        /// With "Deterministic" mode, Burst will do its best to produce deterministic results. This mode enforces
        /// <see cref="FloatMode.Strict"/> and disables vectorization. HDR math functions are guaranteed to be bit
        /// accurate at the cost of performance.
        /// </summary>
        Deterministic,

        /// <summary>
        /// With "Fast" mode, Burst assumes that all floating-point calculations can safely be re-arranged,
        /// including those that may overflow or result in <see cref="float.NaN"/> or other degenerate values.
        /// This is equivalent to specifying <c>/fp:fast</c> on MSVC or <c>-ffast-math</c> on gcc and clang.
        /// In addition, Burst can leverage additional CPU instructions that may not be IEEE 754 compliant.
        /// </summary>
        Fast
    }

    /// <summary>
    /// Controls how the compiler should optimize code tradeoffs between performance and size.
    /// </summary>
    public enum OptimizeFor
    {
        /// <summary>
        /// Default optimization level - equivalent to <see cref="OptimizeFor.Performance" />.
        /// </summary>
        Default,

        /// <summary>
        /// Favor performance over code size (default).
        /// </summary>
        Performance,

        /// <summary>
        /// Favor code-size over performance.
        /// </summary>
        Size,

        /// <summary>
        /// Optimize for fast JIT compilation.
        /// </summary>
        FastCompilation,

        /// <summary>
        /// Favor performance over code size, but also include optimizations that moderately increase code size.
        /// </summary>
        Balanced,
    }
}
