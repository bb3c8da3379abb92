using System.Runtime.CompilerServices;

// The tests step the logic loop by hand (LogicLoop.Step) on a clock they move themselves, so that
// the simulation's rate is checked without waiting on real time.
[assembly: InternalsVisibleTo("TelreLin.Tests")]
