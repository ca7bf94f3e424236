// Stand-in for the document publisher's plug-in API (pellenix.publisher.system), which belongs to the
// publisher program that loads the plug-in and is not to be had here. It holds only the members that
// Converters.cs uses; the host's own work (loading plug-ins, publishing) is not rebuilt.
using System.Xml.Linq;

namespace pellenix.publisher.system
{
    public interface IPublishingAction
    {
        bool IsVisible { get; }
        string Description { get; }
        bool ExecutePrePublishing(PublishingJob job);
        bool ExecutePostPublishing(PublishingJob job, ref PublishingResult result);
    }

    public interface IActionOptions
    {
        string OptionsHelp { get; }
        XElement OptionsXML { get; }
    }

    public class PublishingAction
    {
        public XElement Options { get; set; }
    }

    public class PublishingJob
    {
        public XDocument XML { get; set; }
        public PublishingAction CurrentAction { get; set; }
        public string Source { get; set; }
        public string Destination { get; set; }
        public object ClientCredentials { get; set; }
    }

    public class exitCodeCollection
    {
        public enum ErrorsAndWarnings
        {
            Success
        }
    }

    public class PublishingResult
    {
        public enum EventType
        {
            Success,
            Warning
        }

        public enum EventSource
        {
            Plugin
        }

        // Where the host reads the events back: one <event> a call, holding the elements handed in.
        public XElement Events { get; } = new XElement("events");

        public void AddEvent(EventType type, EventSource source, exitCodeCollection.ErrorsAndWarnings code, params XElement[] elements)
        {
            Events.Add(new XElement("event",
                new XAttribute("type", type),
                new XAttribute("source", source),
                new XAttribute("code", code),
                elements));
        }
    }
}
