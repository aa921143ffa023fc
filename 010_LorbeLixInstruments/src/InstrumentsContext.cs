namespace LorbeLix.Instruments
{
    public static class InstrumentsContext
    {
        /// <summary>
        /// Read once when the type is first used, so the TimeTagger library must be loadable at
        /// that point.
        /// </summary>
        public static readonly string Version = ElriVik.TimeTagger.TT.getVersion();
        public static readonly string CompilerVersion = ElriVik.TimeTagger.TT.getCompilerVersion();

        /// <summary>
        /// Null until Initialize runs; reading it before that gives null despite the non-nullable
        /// type.
        /// </summary>
        public static MetaTimeTagger MetaTimeTagger { get; private set; } = null!;

        /// <summary>Optional stream block-size (number of events per block, hence not in bytes) and maximum number of
        /// blocks, hence effectively limiting the buffering in software to (number of events * number of blocks).
        /// 'null' means to use the hardware-provided stream block-size.  This property is only used for hardware devices,
        /// not e.g. a TimeTaggerFake.</summary>
        public static (int maxEventsPerBlock, int maxNumberOfBlocks)? StreamBlockSize { get; set; }

        public static void Initialize()
        {
            // Backend is initialized before the MetaTimeTagger is created.
            Backend.Initialize();
            MetaTimeTagger = new MetaTimeTagger();
        }

        public static void Dispose()
        {
            MetaTimeTagger?.Dispose();
        }
    }
}
