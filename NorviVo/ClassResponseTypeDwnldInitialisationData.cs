/*
 * Extends the upload-response reader with download transfer state. Each ParseResponse call reads
 * one bank answer. It keeps NumSegments and the transaction key when the answer carries them,
 * files the segment's order data under its segment number, and decides whether that segment was
 * the last. On the last segment, the saved transaction key is RSA-decrypted with the user's E002
 * key and the joined segments go through DecryptOrderData. The result is held in orderBytes for
 * GetResultOrderByteArray, while GetResultDetails hands out the counters and the text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace NorviVo
{
    /// <summary>
    /// Reads the bank's answers of one download transaction (initialisation, then each transfer,
    /// refilled through LoadResponseXml). Keeps the transaction id, the number of segments, the
    /// transaction key and the order data of every segment; on the last segment it decrypts the
    /// joined bytes once and decompresses them once.
    /// </summary>
    class ClassResponseTypeDwnldInitialisationData : ClassResponseTypeUpldInitialisationData
    {
        /// <summary>
        /// Chooses how ParseResponse turns orderBytes into orderData; Zip leaves the bytes
        /// untouched and sets only the marker text "ByteArray".
        /// </summary>
        public enum ExpectedEncoding
        {
            defaultEncoding,
            Iso8859dash1,
            Zip
        }

        private string targetFile = string.Empty;
        private string transactionKeyB64 = string.Empty;
        /// <summary>
        /// numSegments and transactionKeyB64 are set only from answers that carry them, so the
        /// values from the initialisation survive the later transfer answers.
        /// </summary>
        private int numSegments = 0;
        private int segmentNumber = 0;
        private bool isLastSegment = false;
        /// <summary>
        /// Sorted by segment number, so the join in ParseResponse follows segment order whatever
        /// order the answers arrived in; a repeated number replaces the earlier bytes.
        /// </summary>
        private SortedDictionary<int, byte[]> segments = new SortedDictionary<int, byte[]>();
        private byte[] orderBytes = null;
        private string orderData = string.Empty;

        public ClassResponseTypeDwnldInitialisationData(string response, ClassClientConfiguration config, string hostId, string ebicsVersion)
            : base(response, config, hostId, ebicsVersion)
        {
        }

        public void SetTargetFile(string targetFile)
        {
            this.targetFile = targetFile;
        }

        public void ParseResponse(ExpectedEncoding expectedEncoding)
        {
            ParseResponse();

            int value;
            if (int.TryParse(GetText("/e:*/e:header/e:static/e:NumSegments"), out value))
            {
                numSegments = value;
            }
            string key = GetText("/e:*/e:body/e:DataTransfer/e:DataEncryptionInfo/e:TransactionKey");
            if (key.Length > 0)
            {
                transactionKeyB64 = key;
            }

            // Reset on every answer: a missing or unreadable SegmentNumber gives 0.
            segmentNumber = int.TryParse(GetText("/e:*/e:header/e:mutable/e:SegmentNumber"), out value) ? value : 0;
            string lastSegment = GetText("/e:*/e:header/e:mutable/e:SegmentNumber/@lastSegment");
            // Without a lastSegment attribute, numSegments decides: with 3 segments, segment 3 is
            // last and segment 2 is not. Segment 0 is never last.
            isLastSegment = segmentNumber > 0 && (lastSegment.Length > 0 ? lastSegment == "true" : segmentNumber >= numSegments);

            string segmentData = GetText("/e:*/e:body/e:DataTransfer/e:OrderData");
            if (segmentData.Length > 0)
            {
                // Invalid base64 here throws FormatException before any state below changes.
                segments[segmentNumber] = Convert.FromBase64String(segmentData);
            }

            orderData = string.Empty;
            // Answers before the last one, or a last one with no data gathered, leave orderData
            // empty and orderBytes unset.
            if (!isLastSegment || segments.Count == 0)
            {
                return;
            }
            if (orderBytes == null)
            {
                // The false selects PKCS#1 v1.5 padding. orderBytes is built only once, so parsing
                // the last answer again reuses it.
                byte[] transactionKey = config.keysHiaCryp.GetRsaProvider().Decrypt(Convert.FromBase64String(transactionKeyB64), false);
                orderBytes = ClassResponseTypeHpbData.DecryptOrderData(transactionKey, segments.Values.SelectMany(s => s).ToArray());
            }
            switch (expectedEncoding)
            {
                case ExpectedEncoding.Zip:
                    orderData = "ByteArray";
                    break;
                case ExpectedEncoding.Iso8859dash1:
                    orderData = Encoding.GetEncoding("ISO-8859-1").GetString(orderBytes);
                    break;
                default:
                    orderData = Encoding.Default.GetString(orderBytes);
                    break;
            }
        }

        public void GetResultDetails(out string rcHeader, out string rcHeaderReport, out string rcBody,
            out string transactionId, out string transactionPhase, out int numSegments, out int segmentNumber,
            out bool isLastSegment, out string orderData)
        {
            GetResultDetails(out rcHeader, out rcHeaderReport, out rcBody, out transactionId, out transactionPhase);
            numSegments = this.numSegments;
            segmentNumber = this.segmentNumber;
            isLastSegment = this.isLastSegment;
            orderData = this.orderData;
        }

        public byte[] GetResultOrderByteArray()
        {
            // Returns an empty array, not null, until the last segment has been processed.
            return orderBytes ?? new byte[0];
        }

        public int GetResultOrderByteArraySize()
        {
            return GetResultOrderByteArray().Length;
        }
    }
}
