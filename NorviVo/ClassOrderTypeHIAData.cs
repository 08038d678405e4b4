/*
 * Configures an HIA request, where CreateXml builds key XML from the configuration's HIA key sets,
 * compresses it into OrderData and sends it under ebicsUnsecuredRequest without a nonce.
 */
namespace NorviVo
{
    internal class ClassOrderTypeHiaData : ClassOrderTypeBaseData
    {
        public ClassOrderTypeHiaData(string hostId, string partnerId, string userId,
          ClassClientConfiguration config, string ebicsVersion) : base(ebicsVersion)
        {
            this.hostId = hostId;
            this.partnerId = partnerId;
            this.userId = userId;
            this.config = config;
            // necessary for create INI, HIA, H3K Xml
            orderdetailsOrderType = "HIA";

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
