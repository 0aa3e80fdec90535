using BrineZo.Crypt;
using Xunit;

namespace BrineZo.Tests
{
    /// <summary>
    /// Tests of the password encryption that Create uses to store the database password and Connect to read it back.
    /// </summary>
    public class StringEncryptDecryptTests
    {
        /// <summary>
        /// An encrypted password decrypts to the same text.
        /// </summary>
        [Theory]
        [InlineData( "Galvenix" )]
        [InlineData( "Grüße aus Köln" )]
        [InlineData( "x" )]
        [InlineData( "Kennwort_mit_27_Zeichen!$%&" )]
        public void Decrypt_OfEncrypt_GivesThePasswordBack( string strPassword )
        {
            string strEncrypted = StringEncryptDecrypt.Encrypt( strPassword );

            Assert.NotEqual( strPassword, strEncrypted );
            Assert.Equal( strPassword, StringEncryptDecrypt.Decrypt( strEncrypted ) );
        }

        /// <summary>
        /// A text shorter than 61 characters was never encrypted and is handed back unchanged.
        /// </summary>
        [Fact]
        public void Decrypt_OfShortText_GivesItBackUnchanged()
        {
            string strPlain = new string( 'a', 60 );

            Assert.Equal( strPlain, StringEncryptDecrypt.Decrypt( strPlain ) );
        }
    }
}
