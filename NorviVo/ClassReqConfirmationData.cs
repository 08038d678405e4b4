/*
 * Builds the receipt step of a transaction: the static header carries only HostID and
 * TransactionID, the mutable part names the Receipt phase, and the body holds a TransferReceipt
 * with code 0.
 */
namespace NorviVo
{
    internal class ClassReqConfirmationData : ClassOrderTypeBaseData
    {
        /// <summary>
        /// Partner, user and order type are emptied because the transaction ID replaces them in the
        /// header.
        /// </summary>
        public ClassReqConfirmationData(string hostId, string transactionId, ClassClientConfiguration config, string ebicsVersion) : base(ebicsVersion)
        {
            ebicsTransactionId = transactionId;
            this.hostId = hostId;
            this.config = config;

            this.partnerId = string.Empty;
            this.userId = string.Empty;
            this.orderdetailsOrderType = string.Empty;
            this.orderdetailsOrderAttribute = string.Empty;
            this.useXmldsigReference = true;
            this.useNonce = false;
            this.nonce = string.Empty;
            this.sendPubKeys = false;
            this.useOrderId = false;
            this.useStandardOrderParams = true;
            this.transactionPhase = "Receipt";
            this.useTransactionId = true;
            this.rootElementName = "ebicsRequest";
            this.useTransferReceipt = true;
            this.transferReceiptCode = "0"; //oder 1 zum abbrechen

        }
    }
}
