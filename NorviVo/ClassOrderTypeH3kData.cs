/*
 * Prepares an H3K request: stores ids, configuration, certificate and private key file, and sets
 * flags so CreateXml sends the key XML compressed in OrderData and the signature data compressed
 * but unencrypted, under an ebicsUnsignedRequest root.
 */
namespace NorviVo
{
    internal class ClassOrderTypeH3kData : ClassOrderTypeBaseData
    {
        public ClassOrderTypeH3kData(string hostId, string partnerId, string userid
            , ClassClientConfiguration config, string ebicsVersion, ClassCertificate1 publicKeyCertificate, 
            string privateKeyFile,string privateKeyFilePwd) : base(ebicsVersion)
        {
            this.hostId = hostId;
            this.partnerId = partnerId;
            this.userId = userid;
            this.config = config;
            this.certificate = publicKeyCertificate;
            this.privateKeyFile = privateKeyFile;
            this.privateKeyFilePwd = privateKeyFilePwd;

            // necessary for create INI, HIA, H3K Xml
            orderdetailsOrderType = "H3K";

            this.useXmldsigReference = false;
            this.useNonce = false;
            this.sendPubKeys = true;
            // No OrderID is written, even for H003.
            this.useOrderId = false;
            this.orderdetailsOrderAttribute = "OZNNN"; // otherwise 90000 errorcode
            
            this.rootElementName = "ebicsUnsignedRequest";
        }
    }
}
