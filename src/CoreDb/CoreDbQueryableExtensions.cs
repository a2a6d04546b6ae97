/*
 * Extension methods on DbQueryable that read and write a Document table, a Registry table, a
 * Sequence table and a pair of tables per change log. Each change log key names a Cl_Ch_ table,
 * whose rows map the last sequence held by a content to its ContentId, and a Cl_Co_ table, whose
 * rows map a ContentId to one serialized batch of changes. The key is checked by
 * ValidateChangeLogKey before it is spliced into those table names; all other values go in as
 * named parameters. AddChangesAsync groups incoming changes into contents, stores them through
 * AddContentAsync, then writes the last content id to a named sequence and the committed range
 * into the change log document's JSON. GetChanges reads them back by walking change rows, loading
 * each content and filtering the deserialized changes.
 */
using CyveTor.Db.Database;
using System.Data;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CyveTor.Db.CoreDb
{
  public static class CoreDbQueryableExtensions
  {
    #region Document

    /// <summary>
    ///  Gets documents from database. Every parameter is optional, passing null to a query on a given
    ///  parameter means that parameter will be ignored.
    /// </summary>
    /// <param name="query">Document query.</param>
    /// <param name="queryable"></param>
    /// <param name="cancellationToken">Cancellation token to observe.</param>
    /// <returns>Documents that match given parameters.</returns>
    public static IEnumerable<Document> GetDocuments(this DbQueryable queryable, DocumentQuery query, CancellationToken cancellationToken)
    {
      // Cancellation is checked once here before the command is built; the token is also passed to
      // Enumerate for the row sequence.
      cancellationToken.ThrowIfCancellationRequested();

      // Each non-null list becomes one parenthesised OR group with indexed parameter names, and
      // the groups are joined with AND. Example: DocumentTypes ["A","B"] and Ids ["x"] give where
      // (DocumentType = @DocumentType0 or DocumentType = @DocumentType1) and (Id = @Id0).
      var parameters = new List<DbQueryParameter>();
      var whereQueries = new List<string>();

      if (query.DocumentTypes != null)
      {
        // The index i from Select must match the index from Each on the next line, so both walk
        // the same list in the same order to pair each placeholder with its value.
        whereQueries.Add($"({string.Join(" or ", query.DocumentTypes.Select((_, i) => $"DocumentType = @DocumentType{i}"))})");
        query.DocumentTypes.Each((dt, i) => parameters.Add(DbQueryParameter.Create($"DocumentType{i}", dt, ParameterDirection.Input)));
      }

      if (query.Ids != null)
      {
        whereQueries.Add($"({string.Join(" or ", query.Ids.Select((_, i) => $"Id = @Id{i}"))})");
        query.Ids.Each((dt, i) => parameters.Add(DbQueryParameter.Create($"Id{i}", dt, ParameterDirection.Input)));
      }

      // The key column alone goes through queryable.EscapeName, so the provider decides how that
      // name is quoted; the other column names are written as they are.
      var commandText = new StringBuilder("select"
        + " DocumentType, Id, " + queryable.EscapeName("key") + ", IndexValue, Owner, UpdatedUtcTime, Timestamp, Content from Document");

      // With both lists null no where clause is added and every row of Document is returned.
      if (whereQueries.Any())
      {
        commandText.AppendLine($" where {string.Join(" and ", whereQueries)}");
      }

      return queryable
        .EnumerateValues(commandText.ToString(), parameters.ToArray())
        .Select(Document.CreateFromRow)
        .Enumerate(cancellationToken);
    }

    #endregion

    #region DatabaseRegistryEntry

    /// <summary>
    ///  Gets all entries from database registry.
    /// </summary>
    /// <param name="queryable"></param>
    /// <param name="cancellationToken">Cancellation token to observe.</param>
    /// <returns>All database registry entries.</returns>
    public static IEnumerable<DatabaseRegistryEntry> GetDatabaseRegistryEntries(this DbQueryable queryable, CancellationToken cancellationToken)
    {
      // Reads every row of Registry with no filter; each row becomes an entry through
      // DatabaseRegistryEntry.CreateFromRow.
      return queryable
        .EnumerateValues($"select RegistryKey, Value, Timestamp, UpdatedUtcTime from Registry")
        .Select(DatabaseRegistryEntry.CreateFromRow)
        .Enumerate(cancellationToken);
    }

    #endregion

    #region DatabaseSequenceEntry

    /// <summary>
    ///  Gets all entries from database sequence.
    /// </summary>
    /// <param name="queryable"></param>
    /// <param name="cancellationToken">Cancellation token to observe.</param>
    /// <returns>All database sequence entries.</returns>
    public static IEnumerable<DatabaseSequenceEntry> GetDatabaseSequenceEntries(this DbQueryable queryable, CancellationToken cancellationToken)
    {
      // Reads every named sequence with its current value; SetSequenceAsync, CreateSequenceAsync
      // and DeleteSequenceAsync write to the same table.
      return queryable
        .EnumerateValues($"select Name, Value from Sequence")
        .Select(DatabaseSequenceEntry.CreateFromRow)
        .Enumerate(cancellationToken);
    }

    #endregion

    #region ChangeLog

    /// <summary>
    ///  Gets all ChangeLogDto documents from the database.
    /// </summary>
    /// <param name="queryable"></param>
    /// <param name="cancellationToken">The token to monitor for cancellation requests.</param>
    /// <returns>All ChangeLogDto documents.</returns>
    public static IEnumerable<ChangeLogDto> GetChangeLogs(this DbQueryable queryable, CancellationToken cancellationToken)
    {
      // Goes through GetDocuments with a ChangeLog query and converts each document to
      // ChangeLogDto as the sequence is enumerated.
      return queryable.GetDocuments(DocumentQuery.Create("ChangeLog"), cancellationToken).Select(d => d.ToDto<ChangeLogDto>());
    }

    /// <summary>
    ///  Gets change log dto document that match given id.
    /// </summary>
    /// <param name="queryable"></param>
    /// <param name="changeLogKey">Id of change log to get.</param>
    /// <param name="cancellationToken">Cancellation token to observe.</param>
    /// <returns>Single change log dto that matches id or null.</returns>
    public static ChangeLogDto? GetChangeLog(this DbQueryable queryable, string changeLogKey, CancellationToken cancellationToken)
    {
      // SingleOrDefault yields null when no document matches, which the ?. turns into a null
      // result, and throws when more than one document matches.
      return queryable.GetDocuments(DocumentQuery.Create("ChangeLog", changeLogKey), cancellationToken).SingleOrDefault()?.ToDto<ChangeLogDto>();
    }

    #endregion

    #region ChangeRow

    /// <summary>
    /// Gets all ChangeRow objects from a specific change log.
    /// </summary>
    /// <param name="queryable"></param>
    /// <param name="changeLogKey">Id of change log to get the change row from.</param>
    /// <param name="cancellationToken">The token to monitor for cancellation requests.</param>
    /// <returns>All ChangeRow objects in the 'Cl_Ch_<changeLogKey>' table.</returns>
    public static IEnumerable<ChangeRow> GetChangeRows(this DbQueryable queryable, string changeLogKey, CancellationToken cancellationToken)
    {
      // Rows come back ordered by LastSequence, which GetChanges relies on when it skips and cuts
      // rows by sequence.
      var tableName = "Cl_Ch_" + ValidateChangeLogKey(changeLogKey);
      var sql = $"select LastSequence, ContentId from {tableName} order by LastSequence";

      return queryable
        .EnumerateValues(sql)
        .Select(ChangeRow.CreateFromRow)
        .Enumerate(cancellationToken);
    }

    /// <summary>
    /// Deletes the change row keyed by LastSequence only; the content row it points to is removed
    /// separately through DeleteContentRow.
    /// </summary>
    public static async Task DeleteChangeRow(this DbQueryable queryable, string changeLogKey, int lastSequence, CancellationToken cancellationToken)
    {
      var tableName = "Cl_Ch_" + ValidateChangeLogKey(changeLogKey);
      var sql = $"delete from {tableName} where LastSequence = @LastSequence";

      var parameters = new[]
      {
        DbQueryParameter.Create("LastSequence", lastSequence, ParameterDirection.Input),
      };

      await queryable
        .ExecuteNonQueryAsync(sql, parameters, cancellationToken)
        .ConfigureAwait(false);
    }

    /// <summary>
    /// The subquery finds the highest LastSequence and the outer query returns that row with its
    /// ContentId as the second element. On an empty table no row comes back and FirstOrDefault
    /// gives the default tuple, so both elements are null.
    /// </summary>
    public static (int? MaxSequence, int? ChangeId) GetChangeRowsMaxLastSequenceWithChangeId(this DbQueryable queryable, string changeLogKey)
    {
      var tableName = "Cl_Ch_" + ValidateChangeLogKey(changeLogKey);
      var sql = $"select LastSequence, ContentId from {tableName} where LastSequence = (select Max(LastSequence) from {tableName})";

      return queryable.EnumerateValues(sql).Select(r => (r[0].AsNullableInt32(), r[1].AsNullableInt32())).FirstOrDefault();
    }

    #endregion

    #region Content

    /// <summary>
    /// Max over an empty table yields one row holding SQL NULL, read here as a nullable int;
    /// AddChangesAsync falls back to 0 in that case.
    /// </summary>
    public static int? GetContentMaxContentId(this DbQueryable queryable, string changeLogKey)
    {
      var tableName = "Cl_Co_" + ValidateChangeLogKey(changeLogKey);
      var sql = $"select Max(ContentId) from {tableName}";

      return queryable.EnumerateValues(sql).Select(r => r[0].AsNullableInt32()).FirstOrDefault();
    }

    /// <summary>
    /// Removes every document of the given type in one statement, whatever its Id.
    /// </summary>
    public static async Task DeleteDocumentTypeFromDocument(this DbQueryable queryable, string documentType, CancellationToken cancellationToken)
    {
      var commandText = "delete from Document where DocumentType = @DocumentType";

      var dbQueryParameters = new DbQueryParameter[]
      {
        DbQueryParameter.Create<string>("DocumentType", documentType, ParameterDirection.Input)
      };

      await queryable.ExecuteNonQueryAsync(commandText, dbQueryParameters, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The insert lists no columns, so it depends on the Cl_Ch_ table having LastSequence first and
    /// ContentId second.
    /// </summary>
    public static async Task InsertChangeLogChange(this DbQueryable queryable, string changeLogKey, int lastSequence, int contentId, CancellationToken cancellationToken)
    {
      var tableName = "Cl_Ch_" + ValidateChangeLogKey(changeLogKey);
      var commandText = $"insert into {tableName} VALUES (@LastSequence, @ContentId)";

      var dbQueryParameters = new DbQueryParameter[]
      {
        DbQueryParameter.Create<int>("LastSequence", lastSequence, ParameterDirection.Input),
        DbQueryParameter.Create<int>("ContentId", contentId, ParameterDirection.Input),
      };

      await queryable.ExecuteNonQueryAsync(
        sql: commandText,
        parameters: dbQueryParameters,
        cancellationToken: cancellationToken
      ).ConfigureAwait(false);
    }

    /// <summary>
    /// Like InsertChangeLogChange, this insert depends on column order, here ContentId then
    /// Content, in the Cl_Co_ table.
    /// </summary>
    public static async Task InsertChangeLogContent(this DbQueryable queryable, string changeLogKey, int contentId, byte[] content, CancellationToken cancellationToken)
    {
      var tableName = "Cl_Co_" + ValidateChangeLogKey(changeLogKey);
      var commandText = $"insert into {tableName} VALUES (@ContentId, @Content)";

      var dbQueryParameters = new DbQueryParameter[]
      {
        DbQueryParameter.Create<int>("ContentId", contentId, ParameterDirection.Input),
        DbQueryParameter.Create<byte[]>("Content", content, ParameterDirection.Input),
      };

      await queryable.ExecuteNonQueryAsync(
        sql: commandText,
        parameters: dbQueryParameters,
        cancellationToken: cancellationToken
      ).ConfigureAwait(false);
    }

    /// <summary>
    /// Replaces the whole Content text of the ChangeLog document with this Id; UpdateChangeLogAsync
    /// builds that text from the stored JSON before calling this.
    /// </summary>
    public static async Task UpdateDocumentChangeLogForKey(this DbQueryable queryable, string changeLogKey, string content, CancellationToken cancellationToken)
    {
      var commandText = $"update Document set Content = @Content  where Id = @Id and DocumentType = 'ChangeLog'";

      var dbQueryParameters = new DbQueryParameter[]
      {
        DbQueryParameter.Create<string>("Content", content, ParameterDirection.Input),
        DbQueryParameter.Create<string>("Id", changeLogKey, ParameterDirection.Input),
      };

      await queryable.ExecuteNonQueryAsync(commandText, dbQueryParameters, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Removes the named sequence row; ClearChangeLogAsync uses it to drop the content id sequence
    /// of a cleared change log.
    /// </summary>
    public static async Task DeleteSequenceAsync(this DbQueryable queryable, string key, CancellationToken cancellationToken)
    {
      var commandText = $"delete from Sequence where Name = @Name";

      var dbQueryParameters = new DbQueryParameter[]
      {
        DbQueryParameter.Create<string>("Name", key, ParameterDirection.Input)
      };

      await queryable.ExecuteNonQueryAsync(commandText, dbQueryParameters, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Acts as an upsert: it updates first, and a result of 0 is taken to mean no row with that
    /// Name exists yet, so it inserts one with the same parameters.
    /// </summary>
    public static async Task SetSequenceAsync(this DbQueryable queryable, string key, int value, CancellationToken cancellationToken)
    {
      var commandText = $"update Sequence set Value = @Value where Name = @Name";

      var dbQueryParameters = new DbQueryParameter[]
      {
        DbQueryParameter.Create<string>("Name", key, ParameterDirection.Input),
        DbQueryParameter.Create<int>("Value", value, ParameterDirection.Input),
      };

      var result = await queryable.ExecuteNonQueryAsync(commandText, dbQueryParameters, cancellationToken).ConfigureAwait(false);
      if (result == 0)
      {
        commandText = $"insert into Sequence (Name, Value) values (@Name, @Value)";
        await queryable.ExecuteNonQueryAsync(commandText, dbQueryParameters, cancellationToken).ConfigureAwait(false);
      }
    }

    /// <summary>
    /// Insert only, unlike SetSequenceAsync, so no update of an existing row with the same Name is
    /// tried.
    /// </summary>
    public static async Task CreateSequenceAsync(this DbQueryable queryable, string key, int value, CancellationToken cancellationToken)
    {
      var commandText = $"insert into Sequence (Name, Value) values (@Name, @Value)";

      var dbQueryParameters = new DbQueryParameter[]
      {
        DbQueryParameter.Create<string>("Name", key, ParameterDirection.Input),
        DbQueryParameter.Create<int>("Value", value, ParameterDirection.Input),
      };

      await queryable.ExecuteNonQueryAsync(commandText, dbQueryParameters, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The ContentId bound is inclusive and no order is requested, so callers get ids in whatever
    /// order the database returns them; the query runs as the result is enumerated.
    /// </summary>
    public static IEnumerable<int> GetContentIdsFrom(this DbQueryable queryable, string changeLogKey, int fromContentId)
    {
      var tableName = "Cl_Co_" + ValidateChangeLogKey(changeLogKey);
      var sql = $"select ContentId from {tableName} where ContentId >= @FromContentId ";

      var dbQueryParameters = new DbQueryParameter[]
      {
        DbQueryParameter.Create("FromContentId", fromContentId, ParameterDirection.Input),
      };

      return queryable.EnumerateValues(sql, dbQueryParameters).Select(r => r[0].AsInt32());
    }

    /// <summary>
    /// Returns the raw JSON text of the ChangeLog document, or null when no such document exists,
    /// which UpdateChangeLogAsync turns into an exception.
    /// </summary>
    public static string? GetContentFromDocumentChangeLogForId(this DbQueryable queryable, string changeLogKey)
    {
      var query = $"select Content from Document where Id = @Id and DocumentType = 'ChangeLog'";

      var dbQueryParameters = new DbQueryParameter[]
      {
        DbQueryParameter.Create("Id", changeLogKey, ParameterDirection.Input),
      };

      return queryable.EnumerateValues(query, dbQueryParameters).Select(r => r[0].AsString()).FirstOrDefault();
    }

    /// <summary>
    /// Returns null when no content row has this ContentId; GetChanges passes the result on with a
    /// null-forgiving operator.
    /// </summary>
    public static byte[]? GetContent(this DbQueryable queryable, string changeLogKey, int contentId, CancellationToken cancellationToken)
    {
      var tableName = "Cl_Co_" + ValidateChangeLogKey(changeLogKey);
      var query = $"select Content from {tableName} where ContentId = @ContentId";

      var dbQueryParameters = new DbQueryParameter[]
      {
        DbQueryParameter.Create("ContentId", contentId, ParameterDirection.Input),
      };

      return queryable.EnumerateValues(query, dbQueryParameters).Select(r => r[0].AsByteArray()).FirstOrDefault();
    }

    /// <summary>
    /// Both bounds are inclusive, so from 3 to 5 returns the content rows with ContentId 3, 4 and
    /// 5.
    /// </summary>
    public static IEnumerable<ContentRow> GetContentRows(this DbQueryable queryable, string changeLogKey, int fromContentId, int toContentId, CancellationToken cancellationToken)
    {
      var tableName = "Cl_Co_" + ValidateChangeLogKey(changeLogKey);
      var query = $"select ContentId, Content from {tableName} where ContentId >= @FromContentId and ContentId <= @ToContentId";

      var dbQueryParameters = new DbQueryParameter[]
      {
        DbQueryParameter.Create("FromContentId", fromContentId, ParameterDirection.Input),
        DbQueryParameter.Create("ToContentId", toContentId, ParameterDirection.Input),
      };

      return queryable
        .EnumerateValues(query, dbQueryParameters)
        .Select(ContentRow.CreateFromRow);
    }

    /// <summary>
    /// Deletes one content row by ContentId; RemoveExistingChangesAsync pairs it with
    /// DeleteChangeRow so neither table keeps a row whose partner is gone.
    /// </summary>
    public static async Task DeleteContentRow(this DbQueryable queryable, string changeLogKey, int contentId, CancellationToken cancellationToken)
    {
      var tableName = "Cl_Co_" + ValidateChangeLogKey(changeLogKey);
      var sql = $"delete from {tableName} where ContentId = @ContentId";

      var parameters = new[]
      {
        DbQueryParameter.Create("ContentId", contentId, ParameterDirection.Input),
      };

      await queryable
        .ExecuteNonQueryAsync(sql, parameters, cancellationToken)
        .ConfigureAwait(false);
    }

    #endregion

    /// <summary>
    /// Runs lazily as an iterator, so no query is sent until the caller enumerates the result. A
    /// given ContentId loads just that content; otherwise the change rows choose which contents to
    /// load, and the per-change filters below narrow what is yielded.
    /// </summary>
    public static IEnumerable<Change> GetChanges(this DbQueryable queryable, ChangeQuery query, CancellationToken cancellationToken)
    {
      int[] contentIds;

      if (query.ContentId is not null)
      {
        contentIds = new[] { query.ContentId.Value };
      }
      else
      {
        // With a ChangeId, its sequence serves as both lower and upper bound, so only the contents
        // around that one change are loaded.
        IEnumerable<ChangeRow> changeRows = GetChangeRows(queryable, query.ChangeLogKey, cancellationToken)
          .OrderBy(r => r.LastSequence);

        int? fromSequence = query.ChangeId?.Sequence ?? query.FromSequence;

        // LastSequence is the sequence of the last change stored in a content, so rows below
        // fromSequence cannot hold it and are skipped. Example: rows with LastSequence 10, 20 and
        // 30 with fromSequence 15 start at the row for 20, which may hold sequences 11 to 20.
        if (fromSequence != null)
          changeRows = changeRows.SkipWhile(c => c.LastSequence < fromSequence);

        int? toSequence = query.ChangeId?.Sequence ?? query.ToSequence;

        // A row whose LastSequence is past toSequence may still hold toSequence, so the cut is
        // made with TakeWhileIncluding; the sequence filters inside the loop then drop changes
        // outside the range.
        if (toSequence != null)
          changeRows = changeRows.TakeWhileIncluding(c => c.LastSequence < toSequence);

        contentIds = changeRows
          .Select(r => r.ContentId)
          .ToArray();
      }

      foreach (var contentId in contentIds)
      {
        // Each content holds a serialized array of ChangeDto, turned back into Change objects
        // before filtering.
        ChangeDto[]? contentChanges = ValueSerializer.DeserializeChanges(GetContent(queryable, query.ChangeLogKey, contentId, cancellationToken)!);
        var changes = contentChanges.Select(c => c.CreateChange()).ToArray();

        // Entity type is compared ignoring case, while change type, entity id and change id must
        // be equal.
        if (query.EntityType != null)
          changes = changes.Where(c => c.EntityType.EqualsIgnoringCase(query.EntityType)).ToArray();

        if (query.ChangeType != null)
          changes = changes.Where(c => c.ChangeType == query.ChangeType).ToArray();

        if (query.EntityId != null)
          changes = changes.Where(c => c.EntityId == query.EntityId).ToArray();

        if (query.ChangeId != null)
          changes = changes.Where(c => c.ChangeId.Equals(query.ChangeId)).ToArray();

        // These sequence filters are inclusive at both ends and trim the extra changes brought in
        // by whole contents at the edges of the range.
        if (query.FromSequence != null)
          changes = changes.Where(c => c.ChangeId.Sequence >= query.FromSequence).ToArray();

        if (query.ToSequence != null)
          changes = changes.Where(c => c.ChangeId.Sequence <= query.ToSequence).ToArray();

        if (query.FieldName != null)
        {
          // With a null FieldValue the filter keeps changes where the field is missing from
          // NewValues or set to null. Otherwise a value matches by its ToString text or by its
          // JSON form: a string Foo matches the query text Foo, and also the query text "Foo" with
          // quotes, which is how JSON writes it.
          if (query.FieldValue == null)
            changes = changes.Where(c => c.NewValues.GetValueOrDefault(query.FieldName) == null).ToArray();
          else
            changes = changes.Where(c => c.NewValues.ContainsKey(query.FieldName) && c.NewValues[query.FieldName] != null &&
              (Equals(c.NewValues[query.FieldName]!.ToString(), query.FieldValue) ||
               JsonConvert.SerializeObject(c.NewValues[query.FieldName]).Equals(query.FieldValue))).ToArray();
        }

        foreach (var change in changes)
        {
          // Cancellation is checked before each yielded change, so a long enumeration can stop
          // between changes.
          cancellationToken.ThrowIfCancellationRequested();

          yield return change;
        }
      }
    }

    /// <summary>
    /// Adds new changes in the database
    /// </summary>
    /// <param name="queryable"></param>
    /// <param name="changeLog"></param>
    /// <param name="changes"></param>
    /// <param name="cancellationToken"></param>
    public static async Task<AddChangesResult> AddChangesAsync(this DbQueryable queryable, ChangeLog changeLog, IEnumerable<Change> changes, CancellationToken cancellationToken)
    {
      // Contents are blocks of sequences sized by changeLog.ContentSize; the calculator maps a
      // sequence to its block index and gives the first and last sequence of a block.
      var contentSequenceCalculator = new ContentSequenceCalculator(changeLog.ContentSize);
      var contentIndex = changeLog.LastChangeId != null
        ? contentSequenceCalculator.GetContentIndexBySequence(changeLog.LastChangeId.Sequence)
        : (int?)null;
      var contentChanges = new List<Change>();
      // New content ids continue from the highest ContentId already stored, or from 0 when the
      // table is empty.
      var currentContentId = GetContentMaxContentId(queryable, changeLog.ChangeLogKey) ?? 0;
      RandomSequence? firstAddedChangeId = null;
      RandomSequence? lastAddedChangeId = null;
      var activityCount = 0;
      var groupCount = 0;
      var groupListCount = 0;
      var folderCount = 0;
      // entityId starts from the change log and ends as the EntityId of the last change in the
      // batch; it is written back only when at least one change was added.
      var entityId = changeLog.EntityId;

      foreach (var change in changes)
      {
        // Only these four entity types are counted; changes of any other type are stored but not
        // counted in the result.
        switch (change.EntityType)
        {
          case EntityTypes.Activity:
            activityCount++;
            break;
          case EntityTypes.GroupList:
            groupListCount++;
            break;
          case EntityTypes.Group:
            groupCount++;
            break;
          case EntityTypes.Folder:
            folderCount++;
            break;
        }

        entityId = change.EntityId;
        // firstAddedChangeId is set once, from the first change, and lastAddedChangeId follows
        // every change, so together they span the batch for the committed range.
        firstAddedChangeId ??= change.ChangeId;
        lastAddedChangeId = change.ChangeId;

        var changeContentIndex = contentSequenceCalculator.GetContentIndexBySequence(change.ChangeId.Sequence);

        contentIndex ??= changeContentIndex;

        var lastContentSequence = contentSequenceCalculator.GetLastContentSequenceFromIndex(changeContentIndex);

        // Changes collect in contentChanges until one reaches the last sequence of its content
        // block, and that content is then stored as a single row.
        contentChanges.Add(change);

        // we must save content both upon reaching the last sequence of the content and the last change in the batch.
        if (change.ChangeId.Sequence == lastContentSequence)
        {
          // if its not the first change in the content we must fill it out until the start of the content
          var firstContentSequence = contentSequenceCalculator.GetFirstContentSequenceFromIndex(changeContentIndex);
          // Example: if a block spans 11 to 20 and the pending changes begin at 15, the stored
          // changes 11 to 14 are removed and put in front, so the rewritten content holds the
          // whole block.
          var firstContentChange = contentChanges.First();

          if (firstContentChange.ChangeId.Sequence > firstContentSequence)
          {
            var existingContentChanges = await RemoveExistingChangesAsync(queryable, changeLog.ChangeLogKey, firstContentSequence, firstContentChange.ChangeId.Sequence - 1, cancellationToken);
            contentChanges.InsertRange(0, existingContentChanges);
          }

          // After a full content is saved the pending list is cleared, so the next change starts a
          // new content.
          currentContentId = await AddContentAsync(queryable, changeLog.ChangeLogKey, currentContentId, contentChanges, true, cancellationToken).ConfigureAwait(false);

          contentChanges.Clear();
        }
      }

      // Changes left after the loop have not reached their block's last sequence; each is stored
      // in its own content row, so a later batch that completes the block can merge them through
      // RemoveExistingChangesAsync. Example: the highest content id is 7 and 3 changes are left
      // over, so they get ids 8, 9 and 10.
      if (contentChanges.Any())
      {
        currentContentId = await AddContentAsync(queryable, changeLog.ChangeLogKey, currentContentId, contentChanges, false, cancellationToken).ConfigureAwait(false);
      }

      // Nothing is written here for an empty batch, so the sequence and change log document are
      // left unchanged.
      if (firstAddedChangeId != null && lastAddedChangeId != null)
      {
        // The sequence records the last content id used, which ClearChangeLogAsync deletes again.
        await SetSequenceAsync(queryable, $"Timeline/Content/{changeLog.ChangeLogKey}/Id", currentContentId, cancellationToken).ConfigureAwait(false);

        // The committed range keeps its existing From when there is one, so only its end moves to
        // the last added change.
        await queryable.UpdateChangeLogAsync(
          changeLog.ChangeLogKey,
          entityId,
          changeLog.ContinuesFrom,
          new RandomSequenceRange((changeLog.CommitedRange?.From ?? firstAddedChangeId), lastAddedChangeId),
          cancellationToken
        );
      }

      return new AddChangesResult(activityCount, groupCount, groupListCount, folderCount);
    }

    /// <summary>
    /// Removes all changes from database that have sequence between given sequences.
    /// </summary>
    /// <param name="queryable"></param>
    /// <param name="changeLogKey">Change log key.</param>
    /// <param name="fromSequence">Starting sequence.</param>
    /// <param name="toSequence">Ending sequence.</param>
    /// <param name="cancellationToken">Cancellation token to observe.</param>
    /// <returns>Changes that were removed.</returns>
    public static async Task<Change[]> RemoveExistingChangesAsync(this DbQueryable queryable, string changeLogKey, int fromSequence, int toSequence, CancellationToken cancellationToken)
    {
      // The changes in the range are read into an array before any row is deleted; GetChanges is
      // lazy, and reading after the deletes would find nothing.
      var query = ChangeQuery.Create(changeLogKey) with {
        FromSequence = fromSequence,
        ToSequence = toSequence
      };
      var existingContentChanges = GetChanges(queryable, query, cancellationToken).ToArray();
      // Only change rows whose LastSequence lies inside the range are deleted, each with the
      // content row it points to.
      var existingChangeRows = GetChangeRows(queryable, changeLogKey, cancellationToken)
        .Where(cr => cr.LastSequence >= fromSequence && cr.LastSequence <= toSequence)
        .ToArray();

      foreach (var changeRow in existingChangeRows)
      {
        await DeleteChangeRow(queryable, changeLogKey, changeRow.LastSequence, cancellationToken).ConfigureAwait(false);
        await DeleteContentRow(queryable, changeLogKey, changeRow.ContentId, cancellationToken).ConfigureAwait(false);
      }

      // The removed changes are returned so AddChangesAsync can insert them in front of the
      // pending ones and store them again in one content.
      return existingContentChanges;
    }

    public static async Task<int> AddContentAsync(
      this DbQueryable queryable,
      string changeLogKey,
      int currentContentId,
      ICollection<Change> contentChanges,
      bool saveAsSingleContent,
      CancellationToken cancellationToken)
    {
      // In single-content mode all changes share one new content id and one change row keyed by
      // the last change's sequence. Otherwise each change gets its own content id and change row,
      // so n changes use n new ids.
      if (saveAsSingleContent)
      {
        currentContentId++;

        var content = ValueSerializer.SerializeChanges(contentChanges.Select(ChangeDto.CreateFrom).ToArray());

        await InsertChangeLogContent(queryable, changeLogKey, currentContentId, content, cancellationToken).ConfigureAwait(false);
        await InsertChangeLogChange(queryable, changeLogKey, contentChanges.Last().ChangeId.Sequence, currentContentId, cancellationToken).ConfigureAwait(false);
      }
      else
      {
        foreach (var change in contentChanges)
        {
          currentContentId++;

          var content = ValueSerializer.SerializeChanges(new[] { ChangeDto.CreateFrom(change) });

          await InsertChangeLogContent(queryable, changeLogKey, currentContentId, content, cancellationToken).ConfigureAwait(false);
          await InsertChangeLogChange(queryable, changeLogKey, change.ChangeId.Sequence, currentContentId, cancellationToken).ConfigureAwait(false);
        }
      }

      // Returns the last content id used; the caller passes it into the next call so ids keep
      // increasing across calls.
      return currentContentId;
    }

    /// <summary>
    /// Updates change log.
    /// Sets entity id, continues from and commited range in the change log document content.
    /// </summary>
    /// <param name="queryable"></param>
    /// <param name="changeLogKey">Change log key.</param>
    /// <param name="entityId">Entity id.</param>
    /// <param name="continuesFrom">Change id the change log sequence started from.</param>
    /// <param name="commitedRange">The range of change ids that have been commited.</param>
    /// <param name="cancellationToken">Cancellation token to observe.</param>
    public static async Task UpdateChangeLogAsync(this DbQueryable queryable, string changeLogKey, int entityId, RandomSequence? continuesFrom, RandomSequenceRange? commitedRange, CancellationToken cancellationToken)
    {
      // Throws when the ChangeLog document is missing, so there is no JSON to update.
      var content = queryable.GetContentFromDocumentChangeLogForId(changeLogKey);
      if (content is null)
        throw new InvalidOperationException($"Change log '{changeLogKey}' not found");
      // Only entityId, continuesFrom and commitedRange are replaced; every other property in the
      // stored JSON is written back unchanged, and null arguments store JSON null.
      var jContent = JObject.Parse(content);
      jContent["entityId"] = entityId;
      jContent["continuesFrom"] = continuesFrom?.Format();
      jContent["commitedRange"] = commitedRange is null ? null : JObject.FromObject(new RandomSequenceRangeDto {
        From = commitedRange.From.Format(),
        To = commitedRange.To.Format()
      });

      await UpdateDocumentChangeLogForKey(queryable, changeLogKey, jContent.ToJson(), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Clears change log from database, removing all changes and uploads, while preserving log record.
    /// Server after clear is in same state as it was when change log was created.
    /// </summary>
    /// <param name="queryable"></param>
    /// <param name="changeLogKey">Change log key.</param>
    /// <param name="cancellationToken">Cancellation token to observe.</param>
    public static async Task ClearChangeLogAsync(this DbQueryable queryable, string changeLogKey, CancellationToken cancellationToken)
    {
      // Both change log tables are emptied in full while the ChangeLog document itself is kept.
      await queryable.ExecuteNonQueryAsync($"delete from Cl_Ch_{ValidateChangeLogKey(changeLogKey)}", null, cancellationToken).ConfigureAwait(false);
      await queryable.ExecuteNonQueryAsync($"delete from Cl_Co_{ValidateChangeLogKey(changeLogKey)}", null, cancellationToken).ConfigureAwait(false);

      // Resets the document to entity id 0 with no start point and no committed range.
      await UpdateChangeLogAsync(queryable, changeLogKey, 0, null, null, cancellationToken).ConfigureAwait(false);

      // Dropping the content id sequence matches the now empty Cl_Co_ table, whose max ContentId
      // is null again.
      await DeleteSequenceAsync(queryable, $"Timeline/Content/{changeLogKey}/Id", cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Without a timeline key the change log key is returned unchecked, or an ArgumentException is
    /// thrown when both keys are null.
    /// </summary>
    public static string GetChangeLogKey(this DbQueryable queryable, string? timelineKey, string? changeLogKey, CancellationToken cancellationToken)
    {
      if (timelineKey == null)
        return changeLogKey ?? throw new ArgumentException("Timeline key or change log key is required.");

      // Loads every Timeline document and matches its TimelineKey ignoring case; the first match
      // wins.
      var dtos = queryable.GetDocuments(DocumentQuery.Create("Timeline"), cancellationToken).Select(d => d.ToDto());

      var timeline = dtos.Cast<TimelineDto>().FirstOrDefault(t => t.TimelineKey.EqualsIgnoringCase(timelineKey));
      if (timeline == null)
        throw new InvalidOperationException($"Timeline '{timelineKey}' not found.");

      // A given key must be the public key, the private key or one of the undo keys. When
      // UndoChangeLogs is null the ?. gives null, and null != false is true, so that case counts
      // as not found among the undo logs.
      if (changeLogKey != null
        && timeline.PublicChangeLog.ChangeLogKey != changeLogKey
        && timeline.PrivateChangeLog?.ChangeLogKey != changeLogKey
        && timeline.UndoChangeLogs?.All(cl => cl.ChangeLogKey != changeLogKey) != false)
        throw new InvalidOperationException($"Timeline '{timelineKey}' does not contain change log '{changeLogKey}'.");

      // With no change log key the timeline's public change log key is used.
      return changeLogKey ?? timeline.PublicChangeLog.ChangeLogKey;
    }

    /// <summary>
    /// Allows only ASCII letters, digits and underscores because the key becomes part of a table
    /// name: abc_1 passes and a-b throws. A null key passes unchecked and is returned as null.
    /// </summary>
    private static string ValidateChangeLogKey(string changeLogKey)
    {
      if (changeLogKey != null && !changeLogKey.All(ch => char.IsAsciiLetterOrDigit(ch) || ch == '_'))
        throw new ArgumentException($"Invalid change log key '{changeLogKey}'.", nameof(changeLogKey));

      return changeLogKey!;
    }
  }
}
