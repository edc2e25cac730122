// The 68000 core keeps static state shared by every instance (M68K.tmpPC, the opcode table), so
// machines must not run on parallel threads: the tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
