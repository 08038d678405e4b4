/*
 * Configures an INI request, where CreateXml takes the signature key XML from the configuration,
 * or from temporary keys when config is null, compresses it into OrderData and sends it under
 * ebicsUnsecuredRequest.
 */
namespace NorviVo
{
    internal class ClassOrderTypeIniData : ClassOrderTypeBaseData
    {
        public ClassOrderTypeIniData(string hostId, string partnerId, string userId,
          ClassClientConfiguration config, string ebicsVersion) : base(ebicsVersion)
        {
            this.hostId = hostId;
            this.partnerId = partnerId;
            this.userId = userId;
            this.config = config;

            // necessary for create INI, HIA, H3K Xml
            orderdetailsOrderType = "INI";

            this.useXmldsigReference = false;
            this.useNonce = false;
            this.sendPubKeys = true;
            // With H003 this adds an OrderID.
            this.useOrderId = true;
            this.orderdetailsOrderAttribute = "DZNNN";
            this.rootElementName = "ebicsUnsecuredRequest";
        }
    }
}
