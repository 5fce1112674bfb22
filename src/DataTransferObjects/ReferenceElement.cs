/*
 * A code and description pair; the only constructor takes both values, so no parameterless
 * construction exists, though both properties remain settable.
 */
namespace Renmera.Office.DataTransferObjects
{
    public class ReferenceElement
    {
        public string ReferenceCode { get; set; }
        public string ReferenceDescription { get; set; }

        public ReferenceElement(string code, string description)
        {
            ReferenceCode = code;
            ReferenceDescription = description;
        }
    }
}
