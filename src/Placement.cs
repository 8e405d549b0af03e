/*
 * Finds open frame ranges on lanes of clips, each clip occupying Start up to but not including
 * End: a start is pushed forward until no clip covers it, then the length is cut at the next clip
 * starting at or after it. FitGroup shifts several anchors by one shared amount so multi-lane
 * placement stays aligned.
 */
namespace EVRARO.Editing;

public static class Placement
   {
   public static long Fit(IEnumerable<Clip> others, long start)
      {
      start = Math.Max(0, start);

      foreach( var o in others.OrderBy(c => c.Start) )
         {
         // Sorting by Start means a push past one clip is then checked against later clips; e.g.
         // clips [0,10) and [10,20) with start 5 end at 20.
         if( start >= o.Start && start < o.End ) start = o.End;
         }

      return start;
      }

   public static long Clamp(IEnumerable<Clip> others, long start, long length)
      {
      long g = long.MaxValue;
      
      foreach( var o in others )
         {
         if( o.Start >= start && o.Start < g ) g = o.Start;
         }

      // Only clips starting at or after start limit the length, so start must already be free;
      // e.g. start 10, length 50, next clip at 25 gives 15.
      var len = g == long.MaxValue ? length : Math.Min( length, g - start );
      
      return len < 1 ? 0 : len;
      }

   // OPEN-SPOT PLACE; null = nothing fits

   public static (long Start, long Length)? Place( IReadOnlyList<IReadOnlyList<Clip>> lanes, long start, long length )
      {
      if( length < 1 || lanes.Count == 0 ) return null;
      
      start = Math.Max( 0, start );

      var anchors = lanes.Select( lane => (lane, anchor: start) ).ToList();
      var at      = start + FitGroup( anchors, 0 );
      var len     = lanes.Min( lane => Clamp( lane, at, length ) );
      
      return len < 1 ? null : (at, len);
      }

   public static long FitGroup( IReadOnlyList<(IReadOnlyList<Clip> lane, long anchor)> members, long delta )
      {
      if( members.Count == 0 ) return delta;

      var lo = members.Min( m => m.anchor );
      delta = Math.Max( delta, -lo );                // no member crosses frame 0

      var lanes = new Dictionary<IReadOnlyList<Clip>, IReadOnlyList<Clip>>(ReferenceEqualityComparer.Instance);
      
      IReadOnlyList<Clip> Sorted(IReadOnlyList<Clip> lane)
         {
         if( lanes.TryGetValue( lane, out var hit ) ) return hit;

         bool wasSorted = true; for( int j = 1; j < lane.Count && wasSorted; j++ ) wasSorted = lane[j-1].Start <= lane[j].Start;
         IReadOnlyList<Clip> sorted = wasSorted ? lane : [.. lane.OrderBy( c => c.Start )];
         
         return lanes[lane] = sorted;
         }
      
      var anchors = members.Select( m => (lane: Sorted( m.lane ), m.anchor) ).ToList();

      var moved = true;
      // Any push restarts the scan from the first member; e.g. anchors at 0 over lanes [0,5) and
      // [5,8) go 0, 5, 8, then a rescan finds 8 free.
      while( moved ) // the shoulder after a push can be a neighbor's tail;
         {           // every hop raises delta
         moved = false;
         foreach( var (lane, anchor0) in anchors )
            {
            var anchor = anchor0 + delta;
            
            if( Covering( lane, anchor ) is {} c )
               {
               delta += c.End - anchor;
               moved = true;
               break;
               }
            }
         }

      return delta;
      }

   // bin(Start) + backward scan over at most four clips

   static Clip? Covering(IReadOnlyList<Clip> sorted, long at)
      {
      int lo = 0, hi = sorted.Count;
      
      // The unsigned shift keeps the midpoint correct even if lo + hi overflows; lo ends at the
      // first clip starting after at.
      while( lo < hi ) { int mid = (lo + hi) >>> 1; if( sorted[mid].Start <= at ) lo = mid + 1; else hi = mid; }
      
      for( int i = lo - 1, budget = 4; i >= 0 && budget --> 0; i-- )
         {
         if( at < sorted[i].End ) return sorted[i];
         }
      
      return null;
      }
   }
