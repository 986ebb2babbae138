/*
 * Sets up the traversal's working collections, fills a table of distance thresholds and starts a
 * single background search thread. It then keeps two work queues ordered. Pending path nodes are
 * ordered by ascending splatCount. Candidates are filtered against a node lookup and ordered by
 * descending splatCount, then lighter Weight first. The restart routines clear the candidates,
 * gather new ones, try bands from 1 upward until one pass succeeds, and then sort. EnterChild
 * creates all of these collections, and the methods reuse sortBuffer and validCandidates as shared
 * scratch lists.
 */
#region using statements

using System.Collections.Generic;
using UnityEngine;
using System;
using System.Threading;
using Unity.Mathematics;


#endregion


namespace RensaVia{

public partial class PCTraversal : AbstractTraversal{
/// <summary>
/// Every call replaces the queues, scratch lists and open set, so earlier candidates are discarded.
/// For example, levelCount 4 gives bandCount 4, maxBand 3, minBand 1 and bands [0, 15, 30, 60].
/// </summary>
internal override void EnterChild(int levelCount){
 candidateQueue = new Queue <Candidate>();
 sortBuffer = new List <PathNode>();
 validCandidates = new List <Candidate>();
 openSet = new HeapPriorityQueue <float, PathNode>();
 bandCount = levelCount;
 maxBand = levelCount - 1;
 distanceBands = new float[bandCount];
 minBand = 1;
 SetDistanceBands();
 // The thread is created only while workerThread is null, so later calls reuse the running loop
 // rather than starting another.
 if (workerThread == null) {
  workerThread = new Thread(RunLockedSearchLoop);
  isRunning = true;
  workerThread.Start();
 }
 canContinue = true;
}
/// <summary>
/// Copies pathNodes into sortBuffer, sorts it, and re-enqueues the nodes so the lowest splatCount
/// is dequeued first. List.Sort is unstable, so nodes with equal counts may change their relative
/// order.
/// </summary>
private void SortPendingNodes(){
 sortBuffer.Clear();
 foreach (PathNode Nod in pathNodes) {
  sortBuffer.Add(Nod);
 }
 sortBuffer.Sort((Node1, Node2) => {
  if (Node1.splatCount > Node2.splatCount) {
   return (1);
  }
  if (Node1.splatCount < Node2.splatCount) {
   return ( - 1 );
  }
  return (0);
 });
 pathNodes.Clear();
 foreach (PathNode Nod in sortBuffer) {
  pathNodes.Enqueue(Nod);
 }
}
/// <summary>
/// Index 0 is 0 and index 1 is 15, and each later band adds 30, up to twelve entries (for example,
/// index 4 is 90). A bandCount outside 1–12 takes the default case, which leaves the freshly
/// allocated array all zeros.
/// </summary>
private void SetDistanceBands(){
 switch (bandCount) {
 default:
  break;
 case 1:
  distanceBands[0] = 0;
  break;
 case 2:
  distanceBands[0] = 0;
  distanceBands[1] = 15;
  break;
 case 3:
  distanceBands[0] = 0;
  distanceBands[1] = 15;
  distanceBands[2] = 30;
  break;
 case 4:
  distanceBands[0] = 0;
  distanceBands[1] = 15;
  distanceBands[2] = 30;
  distanceBands[3] = 60;
  break;
 case 5:
  distanceBands[0] = 0;
  distanceBands[1] = 15;
  distanceBands[2] = 30;
  distanceBands[3] = 60;
  distanceBands[4] = 90;
  break;
 case 6:
  distanceBands[0] = 0;
  distanceBands[1] = 15;
  distanceBands[2] = 30;
  distanceBands[3] = 60;
  distanceBands[4] = 90;
  distanceBands[5] = 120;
  break;
 case 7:
  distanceBands[0] = 0;
  distanceBands[1] = 15;
  distanceBands[2] = 30;
  distanceBands[3] = 60;
  distanceBands[4] = 90;
  distanceBands[5] = 120;
  distanceBands[6] = 150;
  break;
 case 8:
  distanceBands[0] = 0;
  distanceBands[1] = 15;
  distanceBands[2] = 30;
  distanceBands[3] = 60;
  distanceBands[4] = 90;
  distanceBands[5] = 120;
  distanceBands[6] = 150;
  distanceBands[7] = 180;
  break;
 case 9:
  distanceBands[0] = 0;
  distanceBands[1] = 15;
  distanceBands[2] = 30;
  distanceBands[3] = 60;
  distanceBands[4] = 90;
  distanceBands[5] = 120;
  distanceBands[6] = 150;
  distanceBands[7] = 180;
  distanceBands[8] = 210;
  break;
 case 10:
  distanceBands[0] = 0;
  distanceBands[1] = 15;
  distanceBands[2] = 30;
  distanceBands[3] = 60;
  distanceBands[4] = 90;
  distanceBands[5] = 120;
  distanceBands[6] = 150;
  distanceBands[7] = 180;
  distanceBands[8] = 210;
  distanceBands[9] = 240;
  break;
 case 11:
  distanceBands[0] = 0;
  distanceBands[1] = 15;
  distanceBands[2] = 30;
  distanceBands[3] = 60;
  distanceBands[4] = 90;
  distanceBands[5] = 120;
  distanceBands[6] = 150;
  distanceBands[7] = 180;
  distanceBands[8] = 210;
  distanceBands[9] = 240;
  distanceBands[10] = 270;
  break;
 case 12:
  distanceBands[0] = 0;
  distanceBands[1] = 15;
  distanceBands[2] = 30;
  distanceBands[3] = 60;
  distanceBands[4] = 90;
  distanceBands[5] = 120;
  distanceBands[6] = 150;
  distanceBands[7] = 180;
  distanceBands[8] = 210;
  distanceBands[9] = 240;
  distanceBands[10] = 270;
  distanceBands[11] = 300;
  break;
 }
}
/// <summary>
/// Keeps only candidates whose node, found at Index + levelOffset with their Id, exists and has
/// splatCount of at least Config.MaxConcurrentTasks. Each kept candidate stores that node in Link.
/// The survivors are ordered by splatCount from highest to lowest, with ties going to the lower
/// Weight. For example, (8), (5, w2), (5, w1) becomes 8, then 5 with w1, then 5 with w2.
/// </summary>
private void RefreshCandidates2(int levelOffset){
 validCandidates.Clear();
 foreach (Candidate Paquete in candidateQueue) {
  PathNode node = mapRenderer.Nodes.CCLNPFLDMIB(Paquete.Index + levelOffset, Paquete.Id);
  if (node != null) {
   if (node.splatCount >= Config.MaxConcurrentTasks) {
    Paquete.Link = node;
    validCandidates.Add(Paquete);
   }
  }
 }
 validCandidates.Sort((candidate1, candidate2) => {
  if (candidate1.Link.splatCount > candidate2.Link.splatCount) {
   return (-1);
  }
  if (candidate2.Link.splatCount > candidate1.Link.splatCount) {
   return (1);
  }
  if (candidate1.Weight < candidate2.Weight) {
   return (-1);
  }
  if (candidate2.Weight < candidate1.Weight) {
   return (1);
  }
  return (0);
 });
 // Candidates that failed the filter are dropped because the queue is rebuilt from the filtered
 // list only.
 candidateQueue.Clear();
 foreach (Candidate Paquete in validCandidates) {
  candidateQueue.Enqueue(Paquete);
 }
}
/// <summary>
/// Band 0 is skipped. The loop stops at the first pass that returns true, or tries every band if
/// none does. The final sort runs in either case.
/// </summary>
private void RestartSearchWithFallback(){
 candidateQueue.Clear();
 CollectNeighborCandidates();
 for (int band = 1; band < bandCount; band ++) {
  if (RunFilteredSearchPass(band)) {
   break;
  }
 }
 SortPathQueue();
}
/// <summary>
/// Same flow as RestartSearchWithFallback, using the far-frontier collection, the frontier pass and
/// the score sort.
/// </summary>
private void RestartSearchAlternate(){
 candidateQueue.Clear();
 ExpandFarFrontier();
 for (int band = 1; band < bandCount; band ++) {
  if (TryExpandFrontierA(band)) {
   break;
  }
 }
 SortResultsByScore();
}
/// <summary>
/// Same filter and ordering as RefreshCandidates2, but nodes come from the other lookup on
/// mapRenderer.Nodes.
/// </summary>
private void RefreshCandidatesByLevel(int levelOffset){
 validCandidates.Clear();
 foreach (Candidate Paquete in candidateQueue) {
  PathNode node = mapRenderer.Nodes.GEDEBFNOOJB(Paquete.Index + levelOffset, Paquete.Id);
  if (node != null) {
   if (node.splatCount >= Config.MaxConcurrentTasks) {
    Paquete.Link = node;
    validCandidates.Add(Paquete);
   }
  }
 }
 validCandidates.Sort((candidate1, candidate2) => {
  if (candidate1.Link.splatCount > candidate2.Link.splatCount) {
   return (-1);
  }
  if (candidate2.Link.splatCount > candidate1.Link.splatCount) {
   return (1);
  }
  if (candidate1.Weight < candidate2.Weight) {
   return (-1);
  }
  if (candidate2.Weight < candidate1.Weight) {
   return (1);
  }
  return (0);
 });
 candidateQueue.Clear();
 foreach (Candidate Paquete in validCandidates) {
  candidateQueue.Enqueue(Paquete);
 }
}
/// <summary>
/// Same ascending-splatCount reordering of pathNodes as SortPendingNodes.
/// </summary>
private void SortPendingNodesAlternate(){
 sortBuffer.Clear();
 foreach (PathNode Nod in pathNodes) {
  sortBuffer.Add(Nod);
 }
 sortBuffer.Sort((Node1, Node2) => {
  if (Node1.splatCount > Node2.splatCount) {
   return (1);
  }
  if (Node1.splatCount < Node2.splatCount) {
   return ( - 1 );
  }
  return (0);
 });
 pathNodes.Clear();
 foreach (PathNode Nod in sortBuffer) {
  pathNodes.Enqueue(Nod);
 }
}
/// <summary>
/// Replaces the levelCount - 1 value that EnterChild set. No range check is made against bandCount
/// here.
/// </summary>
internal override void VisitNode(int band){
 maxBand = band;
}
/// <summary>
/// Same filter and ordering as RefreshCandidatesByLevel, with the same node lookup.
/// </summary>
private void RefreshCandidatesByCost(int levelOffset){
 validCandidates.Clear();
 foreach (Candidate Paquete in candidateQueue) {
  PathNode node = mapRenderer.Nodes.GEDEBFNOOJB(Paquete.Index + levelOffset, Paquete.Id);
  if (node != null) {
   if (node.splatCount >= Config.MaxConcurrentTasks) {
    Paquete.Link = node;
    validCandidates.Add(Paquete);
   }
  }
 }
 validCandidates.Sort((candidate1, candidate2) => {
  if (candidate1.Link.splatCount > candidate2.Link.splatCount) {
   return (-1);
  }
  if (candidate2.Link.splatCount > candidate1.Link.splatCount) {
   return (1);
  }
  if (candidate1.Weight < candidate2.Weight) {
   return (-1);
  }
  if (candidate2.Weight < candidate1.Weight) {
   return (1);
  }
  return (0);
 });
 candidateQueue.Clear();
 foreach (Candidate Paquete in validCandidates) {
  candidateQueue.Enqueue(Paquete);
 }
}
}
}
