/*
 * Lists a timeline's change logs lazily: public first, then private, then each undo log in array
 * order. Null references are skipped, but null entries inside the undo array are still yielded.
 */
namespace CyveTor.Db.CoreDb;

public static class TimelineDtoExtensions {
  public static IEnumerable<TimelineChangeLogDto> GetChangeLogs(this TimelineDto timeline) {
    if (timeline.PublicChangeLog != null) {
      yield return timeline.PublicChangeLog;
    }
    if (timeline.PrivateChangeLog != null) {
      yield return timeline.PrivateChangeLog;
    }
    if (timeline.UndoChangeLogs != null) {
      foreach (var undoChangeLog in timeline.UndoChangeLogs) {
        yield return undoChangeLog;
      }
    }
  }
}
