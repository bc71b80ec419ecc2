using System;
using System.Collections;
using System.Collections.Generic;

namespace lorriRo.Data
{
   public partial class CustomLocation
   {
      public partial class Group
      {
         internal sealed partial class LocationEnumerator : IDisposable, IEnumerator, IEnumerable, IEnumerable<CustomLocation>, IEnumerator<CustomLocation>
         {
            /// <summary>
            /// Only states 3/-3 and 4/-4 hold a live list enumerator. In every other state there is
            /// nothing to release, so Dispose does nothing.
            /// </summary>
            void IDisposable.Dispose()
            {
               switch (state)
               {
                  case -3:
                  case 3:
                     ReleaseLocations();
                     break;
                  case -4:
                  case 4:
                     ReleaseLocationsOnFault();
                     break;
               }
            }

            /// <summary>
            /// Any exception, including the one a List&lt;T&gt; enumerator throws when Locations
            /// changes mid-walk, disposes the list enumerator before it propagates.
            /// </summary>
            bool IEnumerator.MoveNext()
            {
               try
               {
                  return Advance();
               }
               catch
               {
                  ((IDisposable)this).Dispose();
                  throw;
               }
            }

            /// <summary>
            /// In states 0 and 1 nothing has been walked yet. State 2 follows the edited location,
            /// 3 walks the list skipping the editor's existing location, and 4 walks the whole
            /// list. Negative values are the in-progress forms, and -1 means finished.
            /// </summary>
            bool Advance()
            {
               switch (state)
               {
                  case 0:
                     state = -1;
                     if (pendingLocation != null)
                     {
                        current = pendingLocation;
                        state = 1;
                        return true;
                     }
                     return StartLocations();
                  case 1:
                     state = -1;
                     return StartLocations();
                  case 2:
                     state = -1;
                     // The active editor is read again here, on the call after the edited location
                     // was returned.
                     lastLocation = LocationEditor.ActiveEditor.existingLocation;
                     enumerator = Owner.Locations.GetEnumerator();
                     state = -3;
                     return NextOtherLocation();
                  case 3:
                     state = -3;
                     return NextOtherLocation();
                  case 4:
                     state = -4;
                     return NextLocation();
                  default:
                     return false;
               }
            }

            /// <summary>
            /// With isDisposed set and an editor open, the edited location is yielded first.
            /// NextOtherLocation then skips the editor's stored copy, so it stands in for that
            /// copy.
            /// </summary>
            bool StartLocations()
            {
               if (isDisposed && LocationEditor.ActiveEditor != null)
               {
                  current = LocationEditor.ActiveEditor.EditedLocation;
                  state = 2;
                  return true;
               }

               enumerator = Owner.Locations.GetEnumerator();
               state = -4;
               return NextLocation();
            }

            bool NextOtherLocation()
            {
               while (enumerator.MoveNext())
               {
                  var location = enumerator.Current;
                  // Skipping is by reference, so an equal but distinct instance is still yielded.
                  if (ReferenceEquals(location, lastLocation))
                     continue;

                  current = location;
                  state = 3;
                  return true;
               }

               ReleaseLocations();
               enumerator = default(List<CustomLocation>.Enumerator);
               lastLocation = null;
               return false;
            }

            bool NextLocation()
            {
               if (enumerator.MoveNext())
               {
                  current = enumerator.Current;
                  state = 4;
                  return true;
               }

               ReleaseLocationsOnFault();
               enumerator = default(List<CustomLocation>.Enumerator);
               return false;
            }

            private void ReleaseLocations()
            {
               state = -1;
               enumerator.Dispose();
            }

            private void ReleaseLocationsOnFault()
            {
               state = -1;
               enumerator.Dispose();
            }

            CustomLocation IEnumerator<CustomLocation>.Current
            {
               get { return current; }
            }

            void IEnumerator.Reset()
            {
               throw new NotSupportedException();
            }

            object IEnumerator.Current
            {
               get { return current; }
            }

            IEnumerator<CustomLocation> IEnumerable<CustomLocation>.GetEnumerator()
            {
               LocationEnumerator result;
               // This instance is reused only for the first GetEnumerator call on the creating
               // thread. Any other call gets a fresh enumerator, so two walks never share state.
               if (state == -2 && initialThreadId == Environment.CurrentManagedThreadId)
               {
                  state = 0;
                  result = this;
               }
               else
               {
                  result = new LocationEnumerator(0);
                  result.Owner = Owner;
               }

               // IncludeTemp and First are copied at this point. Later changes to them do not
               // affect this walk.
               result.isDisposed = IncludeTemp;
               result.pendingLocation = First;
               return result;
            }

            IEnumerator IEnumerable.GetEnumerator()
            {
               return ((IEnumerable<CustomLocation>)this).GetEnumerator();
            }
         }
      }
   }
}
