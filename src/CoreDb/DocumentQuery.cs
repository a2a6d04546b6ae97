/*
 * Lists document types and ids as arrays. Create wraps each given value in a one-element array and
 * leaves omitted ones null, as All does for both.
 */
namespace CyveTor.Db.CoreDb
{
    public record DocumentQuery(string[] DocumentTypes, string[] Ids)
    {
        public static readonly DocumentQuery All = new DocumentQuery(null, null);

        public static DocumentQuery Create(string documentType = null, string id = null)
        {
            return new DocumentQuery(
                documentType == null ? null : [ documentType ],
                id == null ? null : [ id ]);
        }
    }
}
