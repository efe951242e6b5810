using Serilog.Events;
using Serilog.Formatting;
using System.IO;

namespace WELROVO.BIM.Core
{
    public class MaskingTextFormatter : ITextFormatter
    {
        private readonly ITextFormatter _inner;
        private readonly MaskingEngine _engine;

        public MaskingTextFormatter(ITextFormatter inner, MaskingEngine engine)
        {
            _inner = inner;
            _engine = engine;
        }

        /// <summary>
        /// The whole event, exception text included, is rendered first, so masking covers the full
        /// line and not just the message.
        /// </summary>
        public void Format(LogEvent logEvent, TextWriter output)
        {
            using var sw = new StringWriter();
            _inner.Format(logEvent, sw);
            output.Write(_engine.Mask(sw.ToString()));
        }
    }
}
