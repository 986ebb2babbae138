/*
 * Runs a background worker that, after each camera update, picks which tree nodes near the camera
 * should be loaded and which already-loaded nodes should go to the assembler. TraverseSegment,
 * called from the caller's thread, stores the camera position and direction under objLock, asks
 * the renderer for the closest cell and signals the worker. ThreadStart then rebuilds the queues
 * through CollectNodes, hands nodes that are not ready to the data loader, and submits ready nodes
 * when their total splat count has changed. EnterChild must run before the first TraverseSegment,
 * because it creates the queues and thresholds and starts the thread; Finish stops and joins that
 * thread.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using System.Threading;

namespace RensaVia {

public class WebTraversal :AbstractTraversal{
	private object objLock=new object();
	private bool threadStart=true;
	private int currentLevelCount=int.MaxValue;
	private bool isPrepared=true;
	private int requestCount=1;
	private int missingCount=1;

	AutoResetEvent threadEvent;
	bool threadBusy;
	Vector3 cp;
	Vector3 cd;
	FrameContext frustum;
	float fov;
	float[] disLevel;

	uint mClosestId;
	bool isDone;
	uint mClosestX;
	uint mClosestY;

	Queue<Candidate> mLists;
	Queue<PathNode>mVisible;
	Queue<PathNode>mSetup;
	List<PathNode>mVisibleList;
	List<Candidate>mListsList;
	
	Renderer renderer;
	AbstractDataLoad dataLoader;
	DataAssemblyThread dataAssembler;

	Thread thread;
	int treeLevelCount;
	int mLevelNodeCount;
	PathNode mClosestNode;
	int minLevel;
	int maxLevel;

	internal WebTraversal(AbstractDataLoad dataLoad,DataAssemblyThread dataAssembler,Renderer renderer,float fov,float pixel){
		this.fov=pixel;
		this.renderer=renderer;

		this.dataLoader=dataLoad;
		this.dataAssembler=dataAssembler;
		
		this.threadEvent=new AutoResetEvent(false);
		
		// With a 0/1 ratio, ComputeDistance returns 0 until the worker finishes its first
		// collection.
		requestCount=1;
		missingCount=0;
	}
	internal override void ExitChild(int minLevel){
		this.minLevel=minLevel;
	}
	internal override void VisitNode(int maxLevel){
		this.maxLevel=maxLevel;
	}

	internal override void EnterChild(int treeLevelCount){
		
		mLists=new Queue<Candidate>();
		mVisible=new Queue<PathNode>();
		
		mVisibleList=new List<PathNode>();
		mListsList=new List<Candidate>();
		
		this.treeLevelCount=treeLevelCount;
		// The deepest level is the default cap; VisitNode can lower it afterwards.
		this.maxLevel=treeLevelCount-1;
		
		disLevel=new float[this.treeLevelCount];
		
		// When the tree has more than one level, level 0 is skipped as a candidate level.
		if(this.treeLevelCount>1){
			minLevel=1;
		}
		else{
			minLevel=0;
		}
		CalculateLevels();
		
		// The worker is created only once, so later EnterChild calls reuse the thread that is
		// already running.
		if((object)(thread)==null){
			thread=new Thread(ThreadStart);
			this.threadStart=true;
			thread.Start();
		}
		this.isPrepared=true;
	}
	void ThreadStart(){
		while(this.threadStart){
			// The AutoResetEvent resets itself, so each Set from TraverseSegment or Finish wakes
			// exactly one pass.
			threadEvent.WaitOne();
			// Finish clears threadStart before signalling, so a wake-up during shutdown exits
			// without collecting.
			if(!this.threadStart)return;
			this.threadBusy=true;
			lock(objLock){
				// isDone holds the result of TryGetCell, and nodes are collected only when that
				// call returned false.
				if(!this.isDone){
					mLevelNodeCount=0;
					mVisible.Clear();
					// A new queue is built each pass because it is handed by ref to the assembler.
					mSetup=new Queue<PathNode>();
					mLists.Clear();
					
					CollectNodes();
					if(mVisible.Count>0)dataLoader.TryFillQueue(mVisible,0);
					// Submission happens only when the splat total differs from the last one
					// submitted; currentLevelCount starts at int.MaxValue, so the first pass
					// submits.
					if(currentLevelCount!=mLevelNodeCount){
						dataAssembler.SubmitFramesLockG(ref mSetup,mLevelNodeCount);
						currentLevelCount=mLevelNodeCount;
					}
				}
			}
			threadBusy=false;
			
		}
	}
	internal override void TraverseSegment(Vector3 cp,Vector3 cd,FrameContext frutum,Barrier[] cameras){
		// Updates that arrive while the worker is busy, or after Ascend, are dropped rather than
		// queued.
		if(threadBusy || !isPrepared)return;
		lock(objLock){
			this.cp=cp;
			this.cd=cd;
			this.frustum=frutum;
			
			isDone=renderer.TryGetCell(this.cp,out mClosestId,out mClosestX,out mClosestY);
			threadEvent.Set();
		}
	}

	/// <summary>
	/// Every node that is not ready is queued for loading, and the first ready node with the same
	/// id, searched from level 0 upward, is shown in its place.
	/// </summary>
	void CollectNodes(){
		CollectCandidates();
		SortCandidates();
		
		if(mClosestNode!=null){
			if(!mClosestNode.dataReady){
				mVisible.Enqueue(mClosestNode);
				for(int i=0;i<treeLevelCount;i++){
					PathNode node=renderer.Nodes.GetNode(i,mClosestId);
					if(node!=null && node.dataReady){
						mLevelNodeCount+=node.splatCount;
						node.lastSortTicks=DateTime.Now.Ticks/10000000;
						mSetup.Enqueue(node);
						break;
					}
				}
			}
			else{
				mLevelNodeCount+=mClosestNode.splatCount;
				mClosestNode.lastSortTicks=DateTime.Now.Ticks/10000000;
				mSetup.Enqueue(mClosestNode);
			}
		}
		
		foreach(Candidate candidate in mLists){
			if(candidate.Index!=-1){
				PathNode node=candidate.Link;
				if(!node.dataReady){
					mVisible.Enqueue(node);
					for(int i=0;i<treeLevelCount;i++){
						PathNode parent=renderer.Nodes.GetNode(i,node.instanceId);
						if(parent!=null && parent.dataReady){
							mLevelNodeCount+=parent.splatCount;
							parent.lastSortTicks=DateTime.Now.Ticks/10000000;
							mSetup.Enqueue(parent);
							break;
						}
					}
				}
				else{
					mLevelNodeCount+=node.splatCount;
					node.lastSortTicks=DateTime.Now.Ticks/10000000;
					mSetup.Enqueue(node);
				}
				// Candidates are sorted nearest first, so once the splat total passes the budget
				// the farther ones are left out. The closest node is added before this check.
				if(mLevelNodeCount>Config.SecondaryBudgetBytes){
					break;
				}
			}
		}
		
		// An empty candidate list gives a ratio of 1/1.
		if(mLists.Count==0){
			requestCount=1;
			missingCount=1;
		}
		else{
			requestCount=mLists.Count;
			// Example: 10 candidates with 3 nodes queued for loading gives missingCount 7 and a
			// ratio of 0.7.
			missingCount=mLists.Count-mVisible.Count;
		}
		SortSetup();
	}
	
	void CollectCandidates(){
		// The closest cell's node is taken from the first level, starting at minLevel, that has
		// it.
		for(int i=minLevel;i<treeLevelCount;i++){  //parent nodes
			mClosestNode=renderer.Nodes.GetNode(i,mClosestId);
			if(mClosestNode!=null)
				break;
		}
		
		Dictionary<uint,PathNode>ClosestNodes=renderer.Nodes.ClosestNodes(0);
		
		float dis=0;
		
		bool wasClose=false;
		foreach(KeyValuePair<uint,PathNode>kvp in ClosestNodes){
			dis=Vector3.Angle(kvp.Value.center-cp,cd);
			
			uint id=kvp.Key;
			// The key packs x in its low 8 bits and y in bits 16 to 23; for example, 0x00050003
			// gives x=3, y=5.
			int nodex=(int)(id&255);
			uint nodey=(id>>16)&255u;
			int dnodex=Mathf.Abs(nodex-(int)mClosestX);
			int dnodey=Mathf.Abs((int)(nodey-mClosestY));
			
			// A cell within one step of the camera's cell is kept up to 150° away from the view
			// direction; any other cell is kept only up to 70°. A neighbour more than 60° away is
			// flagged wasClose so that it gets a coarser level.
			if(dnodex<2 && dnodey<2){
				if(dis>150){
					continue;
				}
				else
				{
					if(dis>60)wasClose=true;
				}
			}
			else {
				if(dis>70){
					continue;
				}
			}
			
			float distance=Vector3.Distance( kvp.Value.center,cp);
			if(distance>Config.FullScalePercent*2){
				continue;   //omit level improve performance
			}
			
			int level;
			// For neighbours, the level is minLevel+2 if flagged and minLevel+1 otherwise, each
			// reduced to the deepest existing level. Other cells use the level from GetLevel,
			// offset by minLevel.
			if(dnodex<2 && dnodey<2){
				if(wasClose){
					
					if(minLevel+2<treeLevelCount){
						level=minLevel+2;
						}
					else if(minLevel+1<treeLevelCount){
						level=minLevel+1;
					}
					else{
						level=minLevel;
					}
				}
				else{
					if(treeLevelCount>1+minLevel){
						level=minLevel+1;
					}
					else{
						level=minLevel;
					}
				}
			}
			else{
				level=GetLevel(kvp.Value);
				level=minLevel+level;
			}
			if(level>=maxLevel){
				level=maxLevel;
			}
			
			// The closest cell is left out here because CollectNodes handles it separately.
			if(this.mClosestId !=kvp.Key){
				mLists.Enqueue(new Candidate(kvp.Key,level));
			}
			
			wasClose=false;
		}
	}
	/// <summary>
	/// Uses the distance in x and y only. Beyond Config.FullScalePercent, or past the last
	/// threshold, it returns the deepest level. Example with thresholds 0,10,20,30: a distance of
	/// 15 gives 1, and a distance of 35 gives 3.
	/// </summary>
	int GetLevel(PathNode node){
		int count=0;
		
		float x=cp.x-node.center.x;
		float y=cp.y-node.center.y;
		
		float disSqrt=Mathf.Sqrt(x*x+y*y);
		
		if(disSqrt>Config.FullScalePercent){
			count=treeLevelCount-1;
			return count;
		}
		
		for(int i=0;i<treeLevelCount;i++){
			if(i<treeLevelCount-1){
				if(disSqrt >=disLevel[i] && 
				   disSqrt <disLevel[i+1]){
					count=i;
					break;
				}
			}
			else {  //max different level
				count=treeLevelCount-1;
			}
			
		}
		
		return count;
	}
	/// <summary>
	/// Each candidate is resolved to its node at the candidate's level, and candidates whose node
	/// is missing or has no splats are dropped. The rest are reordered by squared x/y distance,
	/// nearest first.
	/// </summary>
	void SortCandidates(){
		NearestFirstComparer comparer=new NearestFirstComparer();
		comparer.owner=this;
		mListsList.Clear();
		foreach(Candidate candidate in mLists){
			PathNode node=renderer.Nodes.GetNode(candidate.Index,candidate.Id);
			if(node!=null && node.splatCount>=1){
				candidate.Link=node;
				mListsList.Add(candidate);
			}
		}
		mListsList.Sort(new Comparison<Candidate>(comparer.CompareNearestFirst));
		mLists.Clear();
		foreach(Candidate candidate in mListsList){
			mLists.Enqueue(candidate);
		}
	}
	/// <summary>
	/// Reorders the setup queue so the farthest nodes come first.
	/// </summary>
	void SortSetup(){
		FarthestFirstComparer comparer=new FarthestFirstComparer();
		comparer.owner=this;
		mVisibleList.Clear();
		foreach(PathNode node in mSetup){
			mVisibleList.Add(node);
		}
		mVisibleList.Sort(new Comparison<PathNode>(comparer.CompareFarthestFirst));
		mSetup.Clear();
		foreach(PathNode node in mVisibleList){
			mSetup.Enqueue(node);
		}
	}
	/// <summary>
	/// Fills in the distance thresholds that GetLevel uses. For a tree count above 11 the array
	/// stays all zero, so GetLevel falls through to the deepest level.
	/// </summary>
	void CalculateLevels(){
		switch (treeLevelCount){
		case 1:
			disLevel[0]=0;
			break;
		case 2:
			disLevel[0]=0;
			disLevel[1]=10;
			break;
		case 3:
			disLevel[0]=0;
			disLevel[1]=10;
			disLevel[2]=20;
			break;
		case 4:
			disLevel[0]=0;
			disLevel[1]=10;
			disLevel[2]=20;
			disLevel[3]=30;
			break;
		case 5:
			disLevel[0]=0;
			disLevel[1]=10;
			disLevel[2]=20;
			disLevel[3]=30;
			disLevel[4]=40;
			break;
		case 6:
			disLevel[0]=0;
			disLevel[1]=10;
			disLevel[2]=20;
			disLevel[3]=30;
			disLevel[4]=50;
			disLevel[5]=70;
			break;
		case 7:
			disLevel[0]=0;
			disLevel[1]=10;
			disLevel[2]=20;
			disLevel[3]=30;
			disLevel[4]=50;
			disLevel[5]=70;
			disLevel[6]=100;
			break;
		case 8:
			disLevel[0]=0;
			disLevel[1]=10;
			disLevel[2]=20;
			disLevel[3]=30;
			disLevel[4]=50;
			disLevel[5]=70;
			disLevel[6]=100;
			disLevel[7]=120;
			break;
		case 9:
			disLevel[0]=0;
			disLevel[1]=10;
			disLevel[2]=20;
			disLevel[3]=30;
			disLevel[4]=50;
			disLevel[5]=70;
			disLevel[6]=100;
			disLevel[7]=120;
			disLevel[8]=150;
			break;
		case 10:
			disLevel[0]=0;
			disLevel[1]=10;
			disLevel[2]=20;
			disLevel[3]=30;
			disLevel[4]=50;
			disLevel[5]=70;
			disLevel[6]=100;
			disLevel[7]=120;
			disLevel[8]=150;
			disLevel[9]=180;
			break;
		case 11:
			disLevel[0]=0;
			disLevel[1]=10;
			disLevel[2]=20;
			disLevel[3]=30;
			disLevel[4]=50;
			disLevel[5]=70;
			disLevel[6]=100;
			disLevel[7]=120;
			disLevel[8]=150;
			disLevel[9]=180;
			disLevel[10]=210;
			break;
		default:
			break;
		}
	}

	internal override float ComputeDistance(){
		// Negative ratios are clamped to 0.
		float restLev=((missingCount*1.0f)/requestCount);
		if( restLev<0){
			restLev=0;
		}
		return restLev;
	}
	internal override void Descend(){
		isPrepared=true;
	}
	internal override void Ascend(){
		isPrepared=false;
	}
	internal override void Finish(){
		// The flag is cleared before Set and Join so that the woken worker leaves its loop.
		threadStart=false;
		if((object)thread!=null)
		{
			this.threadEvent.Set();

			thread.Join();
			thread=null;
		}
		
		mLists.Clear();
		mLists=null;
		
		mVisible.Clear();
		mVisible=null;

		mVisibleList.Clear();
		mVisibleList=null;
		
		mListsList.Clear();
		mListsList=null;
	}
	
	private sealed class NearestFirstComparer{
		public float dx1;
		public WebTraversal owner;
		public float dy1;
		public float dis1;
		public float dx2;
		public float dy2;
		public float dis2;
		/// <summary>
		/// Compares squared x/y distance to the camera; a result of -1 places x first.
		/// </summary>
		internal int CompareNearestFirst(Candidate x,Candidate y){
			dx1=owner.cp.x-x.Link.center.x;
			dy1=owner.cp.y-x.Link.center.y;
			dis1=dx1*dx1+dy1*dy1;
			dx2=owner.cp.x-y.Link.center.x;
			dy2=owner.cp.y-y.Link.center.y;
			dis2=dx2*dx2+dy2*dy2;
			int result=0;
			if(dis1-dis2>0){
				result=1;
			}
			else{
				result=-1;
			}
			return result;
		}
	}
	
	private sealed class FarthestFirstComparer{
		public float dx1;
		public WebTraversal owner;
		public float dy1;
		public float dis1;
		public float dx2;
		public float dy2;
		public float dis2;
		/// <summary>
		/// Returns -1 when x is farther, which puts larger distances first.
		/// </summary>
		internal int CompareFarthestFirst(PathNode x,PathNode y){
			dx1=owner.cp.x-x.center.x;
			dy1=owner.cp.y-x.center.y;
			dis1=dx1*dx1+dy1*dy1;
			dx2=owner.cp.x-y.center.x;
			dy2=owner.cp.y-y.center.y;
			dis2=dx2*dx2+dy2*dy2;
			int result=0;
			if(dis1-dis2>0){
				result=-1;
			}
			else{
				result=1;
			}
			return result;
		}
	}
}
}
