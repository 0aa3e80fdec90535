using System.Linq;
using System.Reflection;
using BrineZo.Properties;
using Xunit;

namespace BrineZo.Tests
{
    /// <summary>
    /// Tests of the message texts that every message box of the program reads.
    /// </summary>
    public class GalvenixDbCfgResourcesTests
    {
        /// <summary>
        /// Every string property finds its text in the embedded resx.
        /// </summary>
        [Fact]
        public void EveryStringProperty_HasAText()
        {
            // The icon Ultimate is left aside by name: its type needs System.Drawing.Common.
            PropertyInfo[] stringProperties = typeof( GalvenixDbCfgResources )
                .GetProperties( BindingFlags.Public | BindingFlags.Static )
                .Where( property => property.Name != "Ultimate" && property.PropertyType == typeof( string ) )
                .ToArray();

            Assert.Equal( 41, stringProperties.Length );
            foreach ( PropertyInfo property in stringProperties )
            {
                Assert.False( string.IsNullOrEmpty( (string) property.GetValue( null ) ), property.Name );
            }
        }
    }
}
