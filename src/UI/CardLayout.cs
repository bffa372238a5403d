/*
 * Keeps card bookkeeping: Reconcile reorders a live card list in place to match a wanted order,
 * and CardRecency keeps items most recent first, with a dictionary for constant-time lookup and
 * eviction from the least recent end.
 */
using System;
using System.Collections.Generic;

namespace Talnozo.UI;

static class CardLayoutOrder
{
 /// <summary>
 /// Needs active to hold at least desired.Count items. For desired [B,A] and active [A,B], position
 /// 0 finds B at index 1, calls moveBefore(B,A), and active becomes [B,A].
 /// </summary>
 static internal void Reconcile<T>(IReadOnlyList<T>desired,List<T>active,Action<T,T>moveBefore)
 {
  for(int position=0;position<desired.Count;position++)
   if(!EqualityComparer<T>.Default.Equals(active[position],desired[position]))
   {
    var next=desired[position];var current=active[position];
    int source=active.IndexOf(next);if(source<0)throw new InvalidOperationException("Card order must contain the active cards.");
    moveBefore(next,current);active.RemoveAt(source);active.Insert(position,next);
   }
 }
}

sealed class CardRecency<T>
{
 readonly LinkedList<T>order=new();readonly Dictionary<T,LinkedListNode<T>>nodes=new();
 internal LinkedListNode<T>Last=>order.Last;internal int Count=>nodes.Count;internal IEnumerable<T>Items=>order;
 internal void Touch(T value)
 {
  if(nodes.TryGetValue(value,out var node)){order.Remove(node);order.AddFirst(node);}
  else nodes.Add(value,order.AddFirst(value));
 }
 /// <summary>
 /// Evicts the least recently touched item and does nothing when empty.
 /// </summary>
 internal void RemoveLast()
 {
  var node=order.Last;
  if(node==null)return;nodes.Remove(node.Value);order.RemoveLast();
 }
}
