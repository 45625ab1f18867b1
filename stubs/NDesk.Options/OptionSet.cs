// Stand-in for NDesk.Options, which no registry here serves: the served Mono.Options has the
// same OptionSet API.
namespace NDesk.Options { public class OptionSet : Mono.Options.OptionSet { } }
