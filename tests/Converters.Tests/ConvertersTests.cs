using System.Linq;
using System.Xml.Linq;
using pellenix.publisher.system;
using Xunit;

namespace pellenix.publisher.plugins.Tests
{
    public class ConvertersTests
    {
        static readonly XNamespace Pc = "http://www.pellenix.com/namespaces/pubcore";

        [Fact]
        public void OptionsXmlListsTheOptionsInTheOrderTheConversionReadsThem()
        {
            var options = ((IActionOptions)new Converters()).OptionsXML.Elements(Pc + "option").ToList();

            Assert.Equal(new[]
            {
                "Timeout=30", "CustomPath=", "ReadSolids=true", "ReadSurfaces=true", "ReadWireFrame=true", "ReadPMI=true",
                "ReadAttributes=true", "ReadHiddenObjects=false", "ReadConstructionAndReferences=false", "ReadActiveFilter=true",
                "ReadDrawings=false", "ReadGeomTessMode=Geometry And Tessellation", "DefaultUnit=Millimeter",
                "TessellationLevelOfDetail=Medium", "ConvertToPDF=false", "HeaderText=", "FooterText=", "OpenModelTree=true",
                "ShowToolbar=true", "ConvertToSTEP=false", "StepFormat=AP 203", "SaveFacetedToWireframe=false",
                "SaveAnalyticsToNurbs=false", "UseShortNames=false", "ConvertToPRC=false", "CompressBrep=true", "BrepType=Low",
                "CompressTessellation=true",
            }, options.Select(o => o.Attribute("name").Value + "=" + o.Attribute("defaultValue").Value));
            Assert.Equal(new[] { "General", "PDF", "STEP", "PRC" }, options.Select(o => o.Attribute("group").Value).Distinct());
            Assert.Equal(new[] { "ConvertToPDF -pdf", "ConvertToSTEP -step", "ConvertToPRC -prc" },
                options.Where(o => o.Attribute("key").Value != "").Select(o => o.Attribute("name").Value + " " + o.Attribute("key").Value));
        }
    }
}
