/*
 * Configures an HPB request under ebicsNoPubKeyDigestsRequest with a nonce and timestamp in the
 * header and an empty body, since no keys, signature or segments are sent.
 */
namespace NorviVo
{
    class ClassOrderTypeHpbData : ClassOrderTypeBaseData
    {
        public ClassOrderTypeHpbData(string hostId, string partnerId, string userId,
            ClassClientConfiguration config, string ebicsVersion) : base(ebicsVersion)
        {
            this.hostId = hostId;
            this.partnerId = partnerId;
            this.userId = userId;
            this.config = config;

            orderdetailsOrderType = "HPB";

            this.useXmldsigReference = true;
            this.useNonce = true; // hpb: required, rest: optional
            // The nonce is fixed at construction, so every CreateXml on this object repeats it.
            CreateNonce(out nonce);
            this.sendPubKeys = false;
            this.useOrderId = false;
            this.orderdetailsOrderAttribute = "DZHNN";
            this.rootElementName = "ebicsNoPubKeyDigestsRequest";
            this.useStandardOrderParams = false;
        }
    }
}
