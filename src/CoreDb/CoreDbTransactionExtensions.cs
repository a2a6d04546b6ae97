/*
 * Edits stored changes and document rows inside a transaction the caller supplies.
 * UpdateChangeAsync finds the content block for a sequence, deserializes every change in it and
 * passes the matching change to the caller's update function. It rewrites the whole block only
 * when that function returns a different instance. UpdateDocumentContent runs a parameterized
 * update on one Document row. The private helpers check the change log key before it becomes part
 * of a table name.
 */
using System;
using System.Data.Common;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CyveTor.Db.Database;

namespace CyveTor.Db.CoreDb
{
    public static class CoreDbTransactionExtensions
    {
        public static async Task<Change> UpdateChangeAsync(this DbTransaction transaction, string changeLogKey, int sequence, int? randomValue, Func<Change, Change> update,
            CancellationToken cancellationToken)
        {
            // The token is checked here before any work starts, and it is also passed to each read
            // and write below.
            cancellationToken.ThrowIfCancellationRequested();

            var queryable = transaction.AsQueryable();

            // Rows are sorted by LastSequence, so this picks the lowest block whose last sequence
            // reaches the requested one. For example, with blocks ending at 10 and 20, sequence 15
            // selects the block ending at 20.
            var changeRow = queryable
                .GetChangeRows(changeLogKey, cancellationToken)
                .OrderBy(c => c.LastSequence)
                .FirstOrDefault(c => c.LastSequence >= sequence);
            if (changeRow == null)
            {
                throw new InvalidOperationException($"Change with sequence {sequence} not found in change log '{changeLogKey}'");
            }

            var changes = queryable.GetContent(changeLogKey, changeRow.ContentId, cancellationToken)
                .DeserializeChanges()
                .Select(c => c.CreateChange())
                .ToArray();

            // With a random value the lookup must match the full ChangeId. Without one, the first
            // change with that sequence is taken.
            RandomSequence changeId = randomValue == null ? null : new RandomSequence(sequence, randomValue.Value);
            Change change = changeId == null ? changes.FirstOrDefault(c => c.ChangeId.Sequence == sequence) : changes.FirstOrDefault(c => Equals(c.ChangeId, changeId));
            if (change == null)
            {
                throw new InvalidOperationException($"Change '{changeId?.ToString() ?? sequence.ToString()}' not found in change log '{changeLogKey}'");
            }

            Change updatedChange = update(change);
            // Returning the same instance means no change, so nothing is written back.
            if (ReferenceEquals(updatedChange, change))
            {
                return updatedChange;
            }

            // Entries are matched on sequence alone here. All other entries are serialized again
            // unchanged, in their original order.
            byte[] content = changes.Select(c => c.ChangeId.Sequence == sequence
                    ? updatedChange
                    : c)
                .Select(ChangeDto.CreateFrom)
                .ToArray()
                .SerializeChanges();

            // The rewritten block replaces the Content of the same ContentId row, within the
            // caller's transaction.
            await transaction.UpdateContentAsync(changeLogKey, changeRow.ContentId, content, cancellationToken)
                .ConfigureAwait(false);

            return updatedChange;
        }

        public static async Task UpdateDocumentContent(this DbTransaction transaction, string documentType, string id, string content,
            CancellationToken cancellationToken)
        {
            // All values are bound as parameters, and the affected-row count is ignored, so a
            // missing row raises no error.
            string command = $"update Document set Content = @Content where Id = @Id and DocumentType = @DocumentType";
            await transaction.ExecuteNonQueryAsync(command, [
                    DbQueryParameter.Create("Content", content),
                    DbQueryParameter.Create("Id", id),
                    DbQueryParameter.Create("DocumentType", documentType),
                ],
                cancellationToken).ConfigureAwait(false);
        }

        private static Task<int> UpdateContentAsync(this DbTransaction transaction, string changeLogKey, int contentId, byte[] content,
            CancellationToken cancellationToken)
        {
            // The key is spliced into the table name Cl_Co_{key}, so it is validated first.
            EnsureValidTableKey(changeLogKey);
            return transaction.ExecuteNonQueryAsync($"update Cl_Co_{changeLogKey} set Content = @Content where ContentId = @ContentId", [
                DbQueryParameter.Create("ContentId", contentId),
                DbQueryParameter.Create("Content", content)
            ], cancellationToken);
        }

        private static void EnsureValidTableKey(string changeLogKey)
        {
            // Only ASCII letters, digits and underscores pass, so "orders_2" is accepted and "a-b"
            // throws. A null key is not rejected here.
            if (changeLogKey != null && !changeLogKey.All(ch => char.IsAsciiLetterOrDigit(ch) || ch == '_'))
            {
                throw new ArgumentException($"Invalid change log key '{changeLogKey}'", nameof(changeLogKey));
            }
        }
    }
}
