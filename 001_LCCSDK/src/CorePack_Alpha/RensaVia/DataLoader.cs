/*
 * Loads a splat scene from local disk or over HTTP. The scene is described by a JSON meta file and
 * several binary files that sit beside it. ConfigurePathsFromFolder has to run first. It sets
 * bFromLocal from the path prefix, builds the paths of the sibling files, and then calls LoadData.
 * LoadData parses the meta file, turns the index file into per-node level blocks for NodeManager,
 * and then loads the environment splats and the collision header. After that, the queue builders,
 * the dispatch methods and LoadCellCollisionAlt fetch per-cell byte ranges. They rely on the path
 * fields, bFromLocal, bPortable and _colliderData set during that first load.
 */
using System.IO;
using System.Net;
using System.Threading.Tasks;
using System;
using System.Text;
using UnityEngine;
using System.Collections.Generic;
using Unity.Mathematics;

namespace RensaVia
{
    public partial class DataLoader
    {
        /// <summary>
        /// The same 15000 ms value is used for every HTTP request here: as the connection Timeout,
        /// as ReadWriteTimeout, and as the response stream's ReadTimeout when the stream supports
        /// timeouts.
        /// </summary>
        const int TIMEOUT = 15000; //->ReadTimeOut: The length of time until 
                                   //timeout, in milliseconds, of a synchronous 
                                   //read or write call.
        bool bFromLocal = true;
        /// <summary>
        /// These bare names are only defaults. ConfigurePathsFromFolder overwrites every one of
        /// them: the meta path gets the full path passed in, and the others get the meta file's
        /// folder plus the same file name.
        /// </summary>
        string splat3DMetaFilePath = "meta.lcc";
        string splat3DIndexFilePath = "index.bin";
        string splat3DDataFilePath = "data.bin";
        string splat3DShcoefFilePath = "shcoef.bin";
        string envDataFilePath = "environment.bin";
        string colliderMeshFilePath = "collision.lci";
        /// <summary>
        /// Starts true and is set false only by loadMetaFile, when the meta version is at least 4
        /// and fileType is "portable". While true, environment records carry extra tile bytes after
        /// their 32 node bytes, and cell loads may also fetch shcoef data.
        /// </summary>
        bool bPortable = true;//old version is non protable

        /// <summary>
        /// The collaborators below are stored by the constructor and used throughout. _colliderData
        /// stays null until a collider header parses successfully, and LoadCellCollisionAlt reads
        /// its ChunkIndex.
        /// </summary>
        private NodeManager _nNodeMgr;
        private ColliderManager _colliderManager;
        private Renderer _render;
        private OctreeNode _colliderData;
        /// <summary>
        /// Stores the three collaborators only. No file or network access happens until
        /// ConfigurePathsFromFolder is called.
        /// </summary>
        internal DataLoader(NodeManager nodeManager, ColliderManager nColliderManager, Renderer render)
        {
            _nNodeMgr = nodeManager;
            _colliderManager = nColliderManager;
            _render = render;
        }

        internal bool ConfigurePathsFromFolder(string FilePath)
        {
            string Path_ = "";
            splat3DMetaFilePath = FilePath;
            if (FilePath.ToLower().StartsWith("http"))
            {
                bFromLocal = false;

                // Cuts the URL at its last '/', which drops the file name, and then restores the
                // trailing slash so the sibling names can be appended directly.
                Path_ = FilePath.Substring(0, FilePath.LastIndexOf('/'));
                if (!Path_.EndsWith("/"))
                {
                    Path_ = Path_ + "/";
                }
            }
            else
            {
                bFromLocal = true;

                // On macOS and Android the folder is also cut at the last '/'. The trailing-slash
                // test looks at FilePath rather than Path_, so the usual case, a path ending in a
                // file name, gets the '/' appended.
                if (Application.platform == RuntimePlatform.OSXEditor || Application.platform == RuntimePlatform.OSXPlayer)
                {
                    Path_ = FilePath.Substring(0, FilePath.LastIndexOf('/'));
                    if (!FilePath.EndsWith("/"))
                    {
                        Path_ = Path_ + "/";
                    }
                }
                else if (Application.platform == RuntimePlatform.Android)
                {
                    Path_ = FilePath.Substring(0, FilePath.LastIndexOf('/'));
                    if (!FilePath.EndsWith("/"))
                    {
                        Path_ = Path_ + "/";
                    }
                }

                else
                {
                    // Other platforms use Path.GetDirectoryName, which returns the folder without
                    // a trailing separator. Example: "C:\scene\meta.lcc" gives "C:\scene", and the
                    // separator is added below to give "C:\scene\".
                    Path_ = Path.GetDirectoryName(FilePath);
                    if (!FilePath.EndsWith("\\"))
                    {
                        Path_ = Path_ + Path.DirectorySeparatorChar;
                    }
                }
            }

            // All sibling files are expected in the same folder as the meta file, under these
            // fixed names.
            splat3DIndexFilePath = Path_ + "index.bin";
            splat3DDataFilePath = Path_ + "data.bin";
            splat3DShcoefFilePath = Path_ + "shcoef.bin";
            envDataFilePath = Path_ + "environment.bin";

            colliderMeshFilePath = Path_ + "collision.lci";

            // The result is LoadData's result: false only when the meta file can't be read or
            // parsed.
            return LoadData();
        }

        /// <summary>
        /// Order matters here. The meta file must load first, because its level count and record
        /// size drive index parsing, and NodeManager needs the meta before chunks arrive. A failure
        /// with the index, environment or collider file is logged, and the method still returns
        /// true.
        /// </summary>
        private bool LoadData()
        {
            if (!loadMetaFile(out SplatMeta metaData))
            {
                return false;
            }
            // Hands the parsed meta to NodeManager before any PutChunk call.
            _nNodeMgr.SetMetaLod(metaData);

            // The empty buffer and zero size mean that a local index file that can't be opened
            // yields nodeCount 0, so the parsing loop is skipped instead of reading a null array.
            byte[] allIndexBuffer = new byte[0];
            long fileSize = 0;
            uint nodeCount = 0;
            int indexDataSize = metaData.indexDataSize;
            int levelCount = metaData.totalLevel;

            if (bFromLocal)
            {
                try
                {
                    // Reads the whole index file in one call. FileShare.Read lets other readers
                    // open the file at the same time.
                    using (FileStream fs = new FileStream(splat3DIndexFilePath,
                        FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        using (BinaryReader br = new BinaryReader(fs))
                        {
                            fileSize = fs.Length;
                            allIndexBuffer = br.ReadBytes((int)fileSize);
                        }
                    }
                }
                catch
                {
                    Debug.LogError("Error reading index file");
                }
            }
            else
            {
                // Unlike the local branch, this remote branch has no try/catch. A failed request
                // or read throws out of LoadData and ConfigurePathsFromFolder instead of being
                // logged.
                HttpWebRequest request = WebRequest.Create(splat3DIndexFilePath) as HttpWebRequest;
                request.Method = "GET";
                request.ReadWriteTimeout = TIMEOUT;
                request.Timeout = TIMEOUT;
                request.Proxy = null;
                request.ContentType = "application/octet-stream";
                HttpWebResponse response = (HttpWebResponse)request.GetResponse();

                using (Stream reader = response.GetResponseStream())
                {
                    if (reader.CanTimeout) reader.ReadTimeout = TIMEOUT;
                    // The buffer is sized from Content-Length. A response without that header
                    // reports -1, and allocating a negative-length array throws.
                    fileSize = response.ContentLength;
                    int len = (int)fileSize;
                    allIndexBuffer = new byte[len];

                    int offset = 0;
                    //将bs不断写入下载流，直到代载的长度为0中断  
                    while (len > 0)
                    {
                        // Read may return fewer bytes than asked for, so the loop keeps filling
                        // from offset until len reaches 0 or the stream ends.
                        int si = reader.Read(allIndexBuffer, offset, len);
                        if (si == 0)                //Stream.Read() will block until 
                                                    //any data has become available,
                                                    //but may then return fewer 
                                                    //bytes than you requested.
                            break;
                        len -= si;
                        offset += si;
                    }
                    reader.Close();
                    response.Close();
                }
            }

            // Integer division drops any trailing partial record. Example: a 3620-byte file with
            // indexDataSize 36 gives 100 nodes, and the last 20 bytes are ignored. An
            // indexDataSize of 0 from the meta would make this division throw.
            nodeCount = (uint)(fileSize / indexDataSize);

            for (int nd = 0; nd < (long)nodeCount; nd++)
            {
                int iBytesRead = 0;
                // Each record begins with a 4-byte node key. It is followed by one 16-byte entry
                // per level: pointsCount at +4, offset (8 bytes) at +8, and size at +16, all
                // relative to that level's start. With 2 levels, level 0 reads bytes 4, 8 and 16
                // of the record, and level 1 reads bytes 20, 24 and 32. So indexDataSize must be
                // at least 4 + 16 × levelCount, which is 36 here.
                uint key = BitConverter.ToUInt32(allIndexBuffer, nd * indexDataSize);
                List<PointBlock> levelDataList = new List<PointBlock>();
                for (int lvl = 0; lvl < levelCount; lvl++)
                {
                    PointBlock levelData = new PointBlock();
                    levelData.pointsCount = BitConverter.ToInt32(allIndexBuffer, nd * indexDataSize + iBytesRead + 4);
                    levelData.offset = BitConverter.ToInt64(allIndexBuffer, nd * indexDataSize + iBytesRead + 8);
                    levelData.size = BitConverter.ToInt32(allIndexBuffer, nd * indexDataSize + iBytesRead + 16);
                    iBytesRead += 16;
                    levelDataList.Add(levelData);
                }

                // Registers one chunk per node. The tables are only organised into levels once
                // every chunk is in, by the call after the loop.
                _nNodeMgr.PutChunk(key, levelDataList);

            }
            _nNodeMgr.BuildLevelsFromTable();

            // Environment and collider loading come after the index. Their failures are handled
            // inside them and never change the return value.
            loadEnvData();
            LoadColliderMesh();

            return true;
        }

        /// <summary>
        /// These ServicePointManager and WebRequest settings are process-wide. They turn off the
        /// Expect: 100-continue handshake, allow 10 connections per host, and clear the default
        /// proxy, so they affect every later request in the process. GetHTML relies on the cleared
        /// default proxy because it doesn't set Proxy itself.
        /// </summary>
        private bool loadMetaFile(out SplatMeta metaData)
        {
            metaData = new SplatMeta();

            ServicePointManager.Expect100Continue = false;
            ServicePointManager.DefaultConnectionLimit = 10;
            WebRequest.DefaultWebProxy = null;
            try
            {
                String sReadText;

                if (bFromLocal)
                {
                    // A missing local meta file is reported and returns false without throwing.
                    if (!File.Exists(splat3DMetaFilePath))
                    {
                        Debug.LogError("Metadata file not exist !!!");
                        return false;
                    }

                    sReadText = File.ReadAllText(splat3DMetaFilePath, Encoding.UTF8);
                }
                else
                {
                    sReadText = GetHTML(splat3DMetaFilePath);
                }

                // JsonUtility fills the public fields of SplatMeta that match JSON keys. Keys that
                // are absent leave their fields at default values, so a missing "version" leaves
                // null, and Trim below throws into the catch.
                metaData = JsonUtility.FromJson<SplatMeta>(sReadText);

                // The invariant culture makes "4.0" parse with a dot as the decimal separator on
                // every system locale. A value that isn't numeric throws FormatException and the
                // method returns false.
                float fVersion = float.Parse(metaData.version.Trim(), 
                    System.Globalization.CultureInfo.InvariantCulture);
                metaData.fversion = fVersion;
                // Example: version "4.1" with fileType " Portable " sets bPortable false, while
                // version "3.0" leaves it as it was. If the version is at least 4 and fileType is
                // null, Trim throws, and the whole load reports failure.
                if (fVersion >= (float)4 && string.Equals(metaData.fileType.Trim().ToLower(), "portable"))
                {
                    bPortable = false;
                }
                return true;
            }
            catch (Exception e)
            {
                Debug.Log(e.Message);
                return false;
            }
        }

        /// <summary>
        /// A static variant that only reads and parses a meta file. It touches no instance fields
        /// and does not set bPortable, so callers can inspect a scene before configuring a loader.
        /// It applies the same process-wide network settings as loadMetaFile. Unlike
        /// ConfigurePathsFromFolder, it trims the path before the "http" test. A missing local file
        /// throws inside the try and yields false.
        /// </summary>
        internal static bool TryParseMetaHttpPrefix(string FilePath, out SplatMeta metaData)
        {
            metaData = new SplatMeta();

            ServicePointManager.Expect100Continue = false;
            ServicePointManager.DefaultConnectionLimit = 10;
            WebRequest.DefaultWebProxy = null;
            try
            {
                String sReadText;

                if (FilePath.Trim().ToLower().StartsWith("http"))
                {
                    sReadText = GetHTML(FilePath);
                }
                else
                {
                    sReadText = File.ReadAllText(FilePath, Encoding.UTF8);
                }

                metaData = JsonUtility.FromJson<SplatMeta>(sReadText);

                float fVersion = float.Parse(metaData.version.Trim(), System.Globalization.CultureInfo.InvariantCulture);
                metaData.fversion = fVersion;
                return true;
            }
            catch (Exception e)
            {
                Debug.Log(e.Message);
                return false;
            }
        }

        /// <summary>
        /// 从本地文件读取数据
        /// 本地读取用FileStream
        /// </summary>
        /// <param name="FilePath"></param>
        /// <param name="offset"></param>
        /// <param name="size"></param>
        /// <param name="buf"></param>
        /// <returns></returns>
        private static bool httpGetFormDataFromLocalFile(string FilePath, long offset, int size, ref byte[] buf)
        {
            // Opens the file anew on every call, with FileShare.Read, so the two parallel tasks in
            // loadCellLocal can each hold their own stream. It seeks to offset and issues a single
            // Read of size bytes into the caller's array, which must already be at least size
            // long. The byte count actually read is not checked, so bytes past end of file stay
            // zero. It returns true whenever no exception was thrown.
            try
            {
                using (FileStream fileStream = new FileStream(
                    FilePath, FileMode.Open, FileAccess.Read,FileShare.Read))
                {
                    fileStream.Seek(offset, SeekOrigin.Begin);
                    fileStream.Read(buf, 0, size);
                    fileStream.Close();
                }
                return true;
            }
            catch (Exception e)
            {
                Debug.LogError("Error reading " + FilePath + ": " + e.Message);
                return false;
            }
        }
        /// <summary>
        /// 从服务器读取
        /// </summary>
        /// <param name="FilePath"></param>
        /// <param name="offset"></param>
        /// <param name="size"></param>
        /// <param name="buf"></param>
        /// <returns></returns>
        private static bool httpGetFormData(string FilePath, long offset, int size, ref byte[] buf)
        {
            // Sends a range request for size bytes starting at offset. It then replaces buf with a
            // new array sized from Content-Length, so the caller's initial array only serves as a
            // placeholder. Request creation sits outside the try, so a malformed URL throws to the
            // caller, while failures from GetResponse or the read are logged and return false.
            HttpWebRequest request = WebRequest.Create(FilePath) as HttpWebRequest;
            request.Method = "GET";
            request.ReadWriteTimeout = TIMEOUT;
            request.Timeout = TIMEOUT;
            request.CookieContainer = new CookieContainer();
            // Every request in this class except GetHTML's and loadEnvData's attaches this fixed
            // cookie, scoped to the request's host.
            request.CookieContainer.Add(new Cookie(
                "AspxAutoDetectCookieSupport", "1") { Domain = request.RequestUri.Host });
            request.Proxy = null;
            request.ContentType = "application/octet-stream";
            // The range end is inclusive. Example: offset 1000 and size 500 send
            // "bytes=1000-1499", which is exactly 500 bytes.
            request.AddRange("bytes", offset, offset + size - 1);
            try
            {
                using (HttpWebResponse response =
                    (HttpWebResponse)request.GetResponse())
                {
                    using (Stream reader = response.GetResponseStream())
                    {
                        if (reader.CanTimeout) reader.ReadTimeout = TIMEOUT;
                        int len = (int)response.ContentLength;
                        // buf takes whatever body length the server reports, so a server that
                        // ignores Range and returns the whole file makes buf the whole file.
                        buf = new byte[len];

                        int offsetRead = 0;
                        //将bs不断写入下载流，直到代载的长度为0中断  
                        while (len > 0)
                        {
                            int si = reader.Read(buf, offsetRead, len);
                            if (si == 0)                //Stream.Read() will 
                                //block until any data has
                                //become available,but may
                                //then return fewer bytes 
                                //than you requested.
                                break;
                            len -= si;
                            offsetRead += si;
                        }
                        reader.Close();
                        response.Close();
                        // Returns true even if the stream ended before Content-Length bytes
                        // arrived. Any unread tail of buf stays zero.
                        return true;
                    }
                }
            }
            catch
            {
                Debug.LogWarning("web server data load error");
                return false;
            }
        }

        /// <summary>
        /// 在线打开url网页
        /// </summary>
        /// <param name="url"></param>
        /// <returns></returns>
        private static string GetHTML(string url)
        {
            // Downloads a whole resource and decodes it as UTF-8. There is no try here, so any
            // network error propagates to loadMetaFile or TryParseMetaHttpPrefix, which catch it.
            // Both callers clear WebRequest.DefaultWebProxy before calling, and this request
            // inherits that setting.
            HttpWebRequest request = WebRequest.Create(url) as HttpWebRequest;
            request.ReadWriteTimeout = TIMEOUT;
            request.Timeout = TIMEOUT;
            request.CookieContainer = new CookieContainer();
            request.CookieContainer.Add(new Cookie(
                "AspxAutoDetectCookieSupport", "1") { Domain = request.RequestUri.Host });

            HttpWebResponse response = (HttpWebResponse)request.GetResponse();
            using (Stream reader = response.GetResponseStream())
            {
                if (reader.CanTimeout) reader.ReadTimeout = TIMEOUT;
                int len = (int)response.ContentLength;
                byte[] buf = new byte[len];

                int offset = 0;
                //将bs不断写入下载流，直到代载的长度为0中断  
                while (len > 0)
                {
                    int si = reader.Read(buf, offset, len);
                    if (si == 0)                //Stream.Read() will 
                        //block until any data has
                        //become available,but
                        //may then return fewer bytes
                        //than you requested.
                        break;
                    len -= si;
                    offset += si;
                }
                reader.Close();
                response.Close();
                String str = Encoding.UTF8.GetString(buf);
                return str;
            }
        }

        /// <summary>
        /// 加载环境数据
        /// </summary>
        private void loadEnvData()
        {
            // Record size in environment.bin: 32 node bytes, plus Config.TileSize tile bytes when
            // bPortable is true. With tile size T, record i starts at i × (32 + T).
            int cellBlockSizeF3DG = 0;

            if (bPortable)
            {
                cellBlockSizeF3DG = 32 + Config.TileSize;
            }
            else
            {
                cellBlockSizeF3DG = 32;
            }

            if (bFromLocal)
            {
                try
                {
                    // A missing local environment file is skipped silently, and no node is set
                    // active.
                    if (new FileInfo(envDataFilePath).Exists)
                    {
                        // The environment gets its own SplatRenderer, built with zero vectors,
                        // which is handed to NodeManager as the active node once filled.
                        SplatRenderer COMI = new SplatRenderer(0, Vector3.zero, Vector3.zero, float3.zero, float3.zero);
                        byte[] FileBuffer = File.ReadAllBytes(envDataFilePath);
                        // Integer division drops a trailing partial record. Example: 32-byte
                        // records and a 100-byte file give 3 splats, and the last 4 bytes are
                        // ignored.
                        int iSplateCount = FileBuffer.Length / cellBlockSizeF3DG;

                        if (bPortable)
                        {
                            byte[] node_data = new byte[iSplateCount * 32];
                            byte[] rgb_intensity_byte = new byte[iSplateCount * Config.TileSize];
                            int iStart_Node = 0;
                            int iStart_ashu = 0;
                            for (int i = 0; i < iSplateCount; i++)
                            {
                                // Splits the interleaved records into two packed arrays. For
                                // record i, the 32 node bytes go to i × 32 of node_data, and the
                                // tile bytes that follow them go to i × TileSize of the second
                                // array.
                                Buffer.BlockCopy(FileBuffer, i * cellBlockSizeF3DG, node_data, iStart_Node, 32);
                                Buffer.BlockCopy(FileBuffer, i * cellBlockSizeF3DG + 32, rgb_intensity_byte, iStart_ashu, Config.TileSize);
                                iStart_Node = iStart_Node + 32;
                                iStart_ashu = iStart_ashu + Config.TileSize;
                            }
                            COMI.SetSplatDataPair(ref node_data, ref rgb_intensity_byte);
                        }
                        else
                        {
                            byte[] node_data = new byte[iSplateCount * 32];
                            int iStart_Node = 0;
                            for (int i = 0; i < iSplateCount; i++)
                            {
                                // Non-portable records are exactly 32 bytes, so this loop amounts
                                // to copying the first iSplateCount × 32 bytes.
                                Buffer.BlockCopy(FileBuffer, i * cellBlockSizeF3DG, node_data, iStart_Node, 32);
                                iStart_Node = iStart_Node + 32;
                            }
                            COMI.SetSplatData(ref node_data);
                        }

                        // The count and ready flag are set only after the splat data has been
                        // handed over.
                        COMI.splatCount = iSplateCount;
                        COMI.dataReady = true;

                        _nNodeMgr.SetActiveNode(COMI);
                        FileBuffer = null;
                    }
                }
                catch
                {
                    Debug.LogError("Error reading Envrionment.bin");
                }
            }
            else
            {
                // The remote environment fetch sends no Range header and no cookie, and accepts
                // only status 200.
                HttpWebRequest request = WebRequest.Create(envDataFilePath) as HttpWebRequest;
                request.ReadWriteTimeout = TIMEOUT;
                request.Timeout = TIMEOUT;
                try
                {
                    HttpWebResponse response = (HttpWebResponse)request.GetResponse();

                    if (response != null && response.StatusCode == HttpStatusCode.OK)
                    {
                        using (Stream reader = response.GetResponseStream())
                        {
                            if (reader.CanTimeout) reader.ReadTimeout = TIMEOUT;
                            int len = (int)response.ContentLength;
                            byte[] buf = new byte[len];

                            int offset = 0;
                            while (len > 0)
                            {
                                int si = reader.Read(buf, offset, len);
                                if (si == 0)                //Stream.Read() will 
                                    //block until any data 
                                    //has become available,
                                    //but may then return 
                                    //fewer bytes than you 
                                    //requested.
                                    break;
                                len -= si;
                                offset += si;
                            }
                            reader.Close();
                            response.Close();

                            // The splat count is taken from the bytes actually received (offset),
                            // not from Content-Length, so a truncated download still yields only
                            // whole records.
                            if (offset > 0)
                            {
                                SplatRenderer COMI = new SplatRenderer(0, Vector3.zero, Vector3.zero, float3.zero, float3.zero);
                                int iSplateCount = offset / cellBlockSizeF3DG;
                                if (bPortable)
                                {
                                    byte[] node_data = new byte[iSplateCount * 32];
                                    byte[] rgb_intensity_byte = new byte[iSplateCount * Config.TileSize];
                                    int iStart_Node = 0;
                                    int iStart_ashu = 0;
                                    for (int i = 0; i < iSplateCount; i++)
                                    {
                                        Buffer.BlockCopy(buf, i * cellBlockSizeF3DG, node_data, iStart_Node, 32);
                                        Buffer.BlockCopy(buf, i * cellBlockSizeF3DG + 32, rgb_intensity_byte, iStart_ashu, Config.TileSize);
                                        iStart_Node += 32;
                                        iStart_ashu += Config.TileSize;
                                    }
                                    COMI.SetSplatDataPair(ref node_data, ref rgb_intensity_byte);
                                }
                                else
                                {
                                    byte[] node_data = new byte[iSplateCount * 32];
                                    int iStart_Node = 0;
                                    for (int i = 0; i < iSplateCount; i++)
                                    {
                                        Buffer.BlockCopy(buf, i * cellBlockSizeF3DG, node_data, iStart_Node, 32);
                                        iStart_Node += 32;
                                    }
                                    COMI.SetSplatData(ref node_data);
                                }
                                COMI.splatCount = iSplateCount;
                                COMI.dataReady = true;

                                _nNodeMgr.SetActiveNode(COMI);
                            }
                            else
                            {
                                Debug.LogWarning("read Environment file error ");
                            }
                            buf = null;
                        }
                    }
                    else
                    {
                        Debug.LogWarning("Cannot read Envrionment.bin");
                    }
                }
                catch
                {
                    Debug.LogWarning("Cannot read Envrionment.bin");
                }
            }
        }

        internal void LoadColliderMesh()
        {
            // 4000 bytes is the first read of collision.lci. The header is 48 bytes: a magic word
            // at 0, ChunkIndex at 4, ParentIndex at 8 (the size of header plus cell table), bounds
            // min at 12–20, bounds max at 24–32, LodDistance at 36, ScreenError at 40, and
            // ChildMask at 44. Cell records of 40 bytes follow from byte 48.
            int cellBlockSizeF3DG = 4000;
            int loadBeginPos = 48;
            int loadItemSize = 40;

            if (bFromLocal)
            {
                try
                {
                    FileInfo fi = new FileInfo(colliderMeshFilePath);
                    if (fi.Exists)
                    {
                        byte[] FileBuffer;

                        // Reads at most the first 4000 bytes. A smaller file is read whole.
                        if (fi.Length > cellBlockSizeF3DG)
                        {
                            FileBuffer = new byte[cellBlockSizeF3DG];
                            using (FileStream fileStream =
                                new FileStream(colliderMeshFilePath,
                                FileMode.Open, FileAccess.Read,
                                FileShare.Read))
                            {
                                fileStream.Seek(0, SeekOrigin.Begin);
                                fileStream.Read(FileBuffer, 0, cellBlockSizeF3DG);
                                fileStream.Close();
                            }
                        }
                        else
                        {
                            FileBuffer = File.ReadAllBytes(colliderMeshFilePath);
                        }

                        uint uMagicW = BitConverter.ToUInt32(FileBuffer, 0);
                        if (uMagicW != 0x6C6C6F63) //"coll"
                        {
                            Debug.Log("Illegal collision file format");
                            // On a wrong magic word the method returns before _colliderData is
                            // replaced and before HasColliders is set.
                            return;
                        }

                        _colliderData = new OctreeNode();
                        _colliderData.ChunkIndex = BitConverter.ToUInt32(FileBuffer, 4);
                        _colliderData.ParentIndex = BitConverter.ToUInt32(FileBuffer, 8);

                        _colliderData.BoundsMin.x = BitConverter.ToSingle(FileBuffer, 12);
                        _colliderData.BoundsMin.y = BitConverter.ToSingle(FileBuffer, 16);
                        _colliderData.BoundsMin.z = BitConverter.ToSingle(FileBuffer, 20);

                        _colliderData.BoundsMax.x = BitConverter.ToSingle(FileBuffer, 24);
                        _colliderData.BoundsMax.y = BitConverter.ToSingle(FileBuffer, 28);
                        _colliderData.BoundsMax.z = BitConverter.ToSingle(FileBuffer, 32);
                        _colliderData.LodDistance = BitConverter.ToSingle(FileBuffer, 36);
                        _colliderData.ScreenError = BitConverter.ToSingle(FileBuffer, 40);

                        _colliderData.ChildMask = BitConverter.ToUInt32(FileBuffer, 44);
                        _colliderData.children = new Dictionary<uint, MeshData2>();

                        // LocalCoord holds the grid size in cells: the extent divided by the cell
                        // size, rounded up. Example: BoundsMin.x 0, BoundsMax.x 25 and LodDistance
                        // 10 give 3 columns. Rows use ScreenError as the cell height in y.
                        _colliderData.LocalCoord.x = (int)math.ceil((_colliderData.BoundsMax.x -
                            _colliderData.BoundsMin.x) / _colliderData.LodDistance);
                        _colliderData.LocalCoord.y = (int)math.ceil((_colliderData.BoundsMax.y -
                            _colliderData.BoundsMin.y) / _colliderData.ScreenError);

                        // When the cell table extends past the first 4000 bytes, the first
                        // ParentIndex bytes are read again from the start. Example: 100 cells need
                        // 48 + 100 × 40 = 4048 bytes, so a second read of 4048 bytes is made.
                        if ((long)_colliderData.ParentIndex > cellBlockSizeF3DG)
                        {
                            FileBuffer = null;
                            FileBuffer = new byte[_colliderData.ParentIndex];

                            using (FileStream fileStream = new FileStream(
                                colliderMeshFilePath,
                                FileMode.Open, FileAccess.Read, FileShare.Read))
                            {
                                fileStream.Seek(0, SeekOrigin.Begin);
                                fileStream.Read(FileBuffer, 0, (int)_colliderData.ParentIndex);
                                fileStream.Close();
                            }
                        }

                        int iStart = 0;

                        // ChildMask is used as a cell count, not as bit flags. Record i starts at
                        // 48 + 40 × i. It holds UnusedCountA at +0, UnusedCountB at +4,
                        // UnusedOffset (8 bytes) at +8, Stage (8 bytes, narrowed to int) at +16,
                        // VertexCount at +24, AttributeCount at +28, and DataSize at +32. Bytes
                        // +36 to +39 are not read.
                        for (int i = 0; i < (long)_colliderData.ChildMask; i++)
                        {
                            iStart = loadBeginPos + i * loadItemSize;
                            MeshData2 cellData = new MeshData2();

                            cellData.UnusedCountA = (int)BitConverter.ToUInt32(FileBuffer, iStart);
                            cellData.UnusedCountB = (int)BitConverter.ToUInt32(FileBuffer, iStart + 4);
                            cellData.UnusedOffset = (long)BitConverter.ToUInt64(FileBuffer, iStart + 8);
                            cellData.Stage = (int)BitConverter.ToUInt64(FileBuffer, iStart + 16);
                            cellData.VertexCount = BitConverter.ToUInt32(FileBuffer, iStart + 24);
                            cellData.AttributeCount = BitConverter.ToUInt32(FileBuffer, iStart + 28);
                            cellData.DataSize = BitConverter.ToUInt32(FileBuffer, iStart + 32);

                            Bounds bound = new Bounds();
                            // UnusedCountA and UnusedCountB act as the cell's column and row.
                            // Example: column 2, LodDistance 10 and BoundsMin.x -5 give x from 15
                            // to 25. The z range is fixed at -200 to 200, whatever the header
                            // bounds say.
                            bound.min = new Vector3(cellData.UnusedCountA * _colliderData.LodDistance + _colliderData.BoundsMin.x,
                                cellData.UnusedCountB * _colliderData.ScreenError + _colliderData.BoundsMin.y, -200f);
                            bound.max = new Vector3((cellData.UnusedCountA + 1) * _colliderData.LodDistance + _colliderData.BoundsMin.x,
                                (cellData.UnusedCountB + 1) * _colliderData.ScreenError + _colliderData.BoundsMin.y, 200f);
                            cellData.BoundingVolume = bound;

                            // Packs column and row into one key, 16 bits each. Example: column 3
                            // and row 1 give 0x10003. A duplicate key makes Dictionary.Add throw,
                            // and the outer catch then logs an error with HasColliders still
                            // unset.
                            uint keyIndex = (uint)cellData.UnusedCountA | ((uint)cellData.UnusedCountB << 16);
                            _colliderData.children.Add(keyIndex, cellData);
                        }
                        FileBuffer = null;

                        _nNodeMgr.HasColliders = true;
                        // Passes the parsed header and this loader to the collider manager. The
                        // cell table is dropped from memory, and each cell's mesh bytes are
                        // fetched later through LoadCellCollisionAlt.
                        _colliderManager.InitializeWithMeshCache(_colliderData, this);
                    }
                    else
                    {
                        Debug.LogWarning("Collider mesh doesn't exist !");
                    }
                }
                catch
                {
                    Debug.LogError("Error reading collider mesh.");
                }
            }
            else
            {
                // The remote path first fetches bytes 0–4000. The range end is inclusive, so up to
                // 4001 bytes arrive. Status 200 and 206 are both accepted, so a server that
                // ignores Range still works.
                HttpWebRequest request = WebRequest.Create(colliderMeshFilePath) as HttpWebRequest;
                request.Method = "GET";
                request.ReadWriteTimeout = TIMEOUT;
                request.Timeout = TIMEOUT;
                request.CookieContainer = new CookieContainer();
                request.CookieContainer.Add(new Cookie(
                    "AspxAutoDetectCookieSupport", "1") { Domain = request.RequestUri.Host });
                request.Proxy = null;
                request.ContentType = "application/octet-stream";
                request.AddRange("bytes", 0, 4000);
                try
                {
                    HttpWebResponse response = (HttpWebResponse)request.GetResponse();

                    if (response != null && (response.StatusCode == HttpStatusCode.OK ||
                        response.StatusCode == HttpStatusCode.PartialContent))
                    {
                        using (Stream reader = response.GetResponseStream())
                        {
                            if (reader.CanTimeout) reader.ReadTimeout = TIMEOUT;
                            int len = (int)response.ContentLength;
                            byte[] buf = new byte[len];

                            int offset = 0;
                            //将bs不断写入下载流，直到代载的长度为0中断  
                            while (len > 0)
                            {
                                int si = reader.Read(buf, offset, len);
                                if (si == 0)                //Stream.Read() will block until 
                                                            //any data has become available,
                                                            //but may then return fewer 
                                                            //bytes than you requested.
                                    break;
                                len -= si;
                                offset += si;
                            }
                            reader.Close();
                            response.Close();

                            if (offset > 0)
                            {
                                // The header size at byte 8 is checked before the magic word. If
                                // the table doesn't fit in what was fetched,
                                // loadCollider_fromWebAccess downloads and parses everything again
                                // from byte 0.
                                uint uHeaderSize = BitConverter.ToUInt32(buf, 8);
                                if (uHeaderSize > cellBlockSizeF3DG)
                                {
                                    loadCollider_fromWebAccess(uHeaderSize);
                                }
                                else
                                {
                                    uint uMagicW = BitConverter.ToUInt32(buf, 0);
                                    if (uMagicW != 0x6C6C6F63) //"coll"
                                    {
                                        Debug.Log("Illegal collision file format");
                                        return;
                                    }

                                    _colliderData = new OctreeNode();
                                    _colliderData.ChunkIndex = BitConverter.ToUInt32(buf, 4);
                                    // Same value as reading byte 8 again, since uHeaderSize was
                                    // read from there.
                                    _colliderData.ParentIndex = uHeaderSize;

                                    _colliderData.BoundsMin.x = BitConverter.ToSingle(buf, 12);
                                    _colliderData.BoundsMin.y = BitConverter.ToSingle(buf, 16);
                                    _colliderData.BoundsMin.z = BitConverter.ToSingle(buf, 20);

                                    _colliderData.BoundsMax.x = BitConverter.ToSingle(buf, 24);
                                    _colliderData.BoundsMax.y = BitConverter.ToSingle(buf, 28);
                                    _colliderData.BoundsMax.z = BitConverter.ToSingle(buf, 32);
                                    _colliderData.LodDistance = BitConverter.ToSingle(buf, 36);
                                    _colliderData.ScreenError = BitConverter.ToSingle(buf, 40);

                                    _colliderData.ChildMask = BitConverter.ToUInt32(buf, 44);
                                    _colliderData.children = new Dictionary<uint, MeshData2>();

                                    _colliderData.LocalCoord.x = (int)math.ceil((_colliderData.BoundsMax.x - _colliderData.BoundsMin.x) / _colliderData.LodDistance);
                                    _colliderData.LocalCoord.y = (int)math.ceil((_colliderData.BoundsMax.y - _colliderData.BoundsMin.y) / _colliderData.ScreenError);

                                    int iStart = 0;

                                    // Same 40-byte record layout and key packing as the local
                                    // branch. Each record must lie inside the first fetch, which
                                    // the size test above ensures.
                                    for (int i = 0; i < (long)_colliderData.ChildMask; i++)
                                    {
                                        iStart = loadBeginPos + i * loadItemSize;
                                        MeshData2 cellData = new MeshData2();

                                        cellData.UnusedCountA = (int)BitConverter.ToUInt32(buf, iStart);
                                        cellData.UnusedCountB = (int)BitConverter.ToUInt32(buf, iStart + 4);
                                        cellData.UnusedOffset = (long)BitConverter.ToUInt64(buf, iStart + 8);
                                        cellData.Stage = (int)BitConverter.ToUInt64(buf, iStart + 16);
                                        cellData.VertexCount = BitConverter.ToUInt32(buf, iStart + 24);
                                        cellData.AttributeCount = BitConverter.ToUInt32(buf, iStart + 28);
                                        cellData.DataSize = BitConverter.ToUInt32(buf, iStart + 32);

                                        Bounds bound = new Bounds();
                                        bound.min = new Vector3(cellData.UnusedCountA * _colliderData.LodDistance + _colliderData.BoundsMin.x,
                                            cellData.UnusedCountB * _colliderData.ScreenError + _colliderData.BoundsMin.y, -200f);
                                        bound.max = new Vector3((cellData.UnusedCountA + 1) * _colliderData.LodDistance + _colliderData.BoundsMin.x,
                                            (cellData.UnusedCountB + 1) * _colliderData.ScreenError + _colliderData.BoundsMin.y, 200f);
                                        cellData.BoundingVolume = bound;

                                        uint keyIndex = (uint)cellData.UnusedCountA | ((uint)cellData.UnusedCountB << 16);
                                        _colliderData.children.Add(keyIndex, cellData);
                                    }
                                    buf = null;

                                    _nNodeMgr.HasColliders = true;
                                    _colliderManager.InitializeWithMeshCache(_colliderData, this);
                                }
                            }
                            else
                            {
                                Debug.LogWarning("Error reading collider mesh.");
                            }
                            buf = null;
                        }
                    }
                    else
                    {
                        Debug.LogWarning("Collider mesh doesn't exist !");
                    }
                }
                catch
                {
                    Debug.LogWarning("Error reading collider mesh.");
                }
            }
        }

        /// <summary>
        /// Fetches bytes 0 through uHeaderSize, which is uHeaderSize + 1 bytes because the range
        /// end is inclusive. It then repeats the header and cell-table parse of LoadColliderMesh on
        /// that buffer. Any exception, including a duplicate cell key, is logged as a warning.
        /// </summary>
        private void loadCollider_fromWebAccess(uint uHeaderSize)
        {
            int loadBeginPos = 48;
            int loadItemSize = 40;

            HttpWebRequest request = WebRequest.Create(colliderMeshFilePath) as HttpWebRequest;
            request.Method = "GET";
            request.ReadWriteTimeout = TIMEOUT;
            request.Timeout = TIMEOUT;
            request.CookieContainer = new CookieContainer();
            request.CookieContainer.Add(new Cookie("AspxAutoDetectCookieSupport", "1") { Domain = request.RequestUri.Host });
            request.Proxy = null;
            request.ContentType = "application/octet-stream";
            request.AddRange("bytes", 0L, (long)uHeaderSize);
            try
            {
                HttpWebResponse response = (HttpWebResponse)request.GetResponse();

                if (response != null && (response.StatusCode == HttpStatusCode.OK || response.StatusCode == HttpStatusCode.PartialContent))
                {
                    using (Stream reader = response.GetResponseStream())
                    {
                        if (reader.CanTimeout) reader.ReadTimeout = TIMEOUT;
                        int len = (int)response.ContentLength;
                        byte[] buf = new byte[len];

                        int offset = 0;
                        //将bs不断写入下载流，直到代载的长度为0中断  
                        while (len > 0)
                        {
                            int si = reader.Read(buf, offset, len);
                            if (si == 0)                //Stream.Read() will block until 
                                                        //any data has become available,
                                                        //but may then return fewer 
                                                        //bytes than you requested.
                                break;
                            len -= si;
                            offset += si;
                        }
                        reader.Close();
                        response.Close();

                        if (offset > 0)
                        {
                            uint uMagicW = BitConverter.ToUInt32(buf, 0);
                            if (uMagicW != 0x6C6C6F63) //"coll"
                            {
                                Debug.Log("Illegal collision file format");
                                return;
                            }

                            _colliderData = new OctreeNode();
                            _colliderData.ChunkIndex = BitConverter.ToUInt32(buf, 4);
                            _colliderData.ParentIndex = BitConverter.ToUInt32(buf, 8);

                            _colliderData.BoundsMin.x = BitConverter.ToSingle(buf, 12);
                            _colliderData.BoundsMin.y = BitConverter.ToSingle(buf, 16);
                            _colliderData.BoundsMin.z = BitConverter.ToSingle(buf, 20);

                            _colliderData.BoundsMax.x = BitConverter.ToSingle(buf, 24);
                            _colliderData.BoundsMax.y = BitConverter.ToSingle(buf, 28);
                            _colliderData.BoundsMax.z = BitConverter.ToSingle(buf, 32);
                            _colliderData.LodDistance = BitConverter.ToSingle(buf, 36);
                            _colliderData.ScreenError = BitConverter.ToSingle(buf, 40);

                            _colliderData.ChildMask = BitConverter.ToUInt32(buf, 44);
                            _colliderData.children = new Dictionary<uint, MeshData2>();

                            _colliderData.LocalCoord.x = (int)math.ceil((_colliderData.BoundsMax.x - _colliderData.BoundsMin.x) / _colliderData.LodDistance);
                            _colliderData.LocalCoord.y = (int)math.ceil((_colliderData.BoundsMax.y - _colliderData.BoundsMin.y) / _colliderData.ScreenError);

                            int iStart = 0;

                            for (int i = 0; i < (long)_colliderData.ChildMask; i++)
                            {
                                iStart = loadBeginPos + i * loadItemSize;
                                MeshData2 cellData = new MeshData2();

                                cellData.UnusedCountA = (int)BitConverter.ToUInt32(buf, iStart);
                                cellData.UnusedCountB = (int)BitConverter.ToUInt32(buf, iStart + 4);
                                cellData.UnusedOffset = (long)BitConverter.ToUInt64(buf, iStart + 8);
                                cellData.Stage = (int)BitConverter.ToUInt64(buf, iStart + 16);
                                cellData.VertexCount = BitConverter.ToUInt32(buf, iStart + 24);
                                cellData.AttributeCount = BitConverter.ToUInt32(buf, iStart + 28);
                                cellData.DataSize = BitConverter.ToUInt32(buf, iStart + 32);

                                Bounds bound = new Bounds();
                                bound.min = new Vector3(cellData.UnusedCountA * _colliderData.LodDistance + _colliderData.BoundsMin.x,
                                    cellData.UnusedCountB * _colliderData.ScreenError + _colliderData.BoundsMin.y, -200f);
                                bound.max = new Vector3((cellData.UnusedCountA + 1) * _colliderData.LodDistance + _colliderData.BoundsMin.x,
                                    (cellData.UnusedCountB + 1) * _colliderData.ScreenError + _colliderData.BoundsMin.y, 200f);
                                cellData.BoundingVolume = bound;

                                uint keyIndex = (uint)cellData.UnusedCountA | ((uint)cellData.UnusedCountB << 16);
                                _colliderData.children.Add(keyIndex, cellData);
                            }

                            buf = null;

                            _nNodeMgr.HasColliders = true;
                            _colliderManager.InitializeWithMeshCache(_colliderData, this);
                        }
                        else
                        {
                            Debug.LogWarning("Error reading collider mesh.");
                        }
                        buf = null;
                    }
                }
                else
                {
                    Debug.LogWarning("Collider mesh doesn't exist !");
                }
            }
            catch
            {
                Debug.LogWarning("Error reading collider mesh.");
            }
        }

        /// <summary>
        /// Loads one collision cell's mesh: Stage bytes starting at UnusedOffset in collision.lci.
        /// The bytes go to ParseMeshBuffer along with the header's ChunkIndex, so _colliderData
        /// must already be set by a successful collider load. On a failed read, ParseMeshBuffer
        /// receives a zero-filled array when local, or the 1-byte placeholder when remote, because
        /// the read's result is not checked.
        /// </summary>
        internal void LoadCellCollisionAlt(MeshData2 nodesIndex)
        {
            if (bFromLocal)
            {
                byte[] FileBuffer = new byte[nodesIndex.Stage];
                httpGetFormDataFromLocalFile(colliderMeshFilePath, nodesIndex.UnusedOffset, nodesIndex.Stage, ref FileBuffer);
                nodesIndex.ParseMeshBuffer(ref FileBuffer, _colliderData.ChunkIndex);
            }
            else
            {
                // A one-byte placeholder is enough, because httpGetFormData replaces the array
                // through ref with one sized from the response.
                byte[] FileBuffer = new byte[1];
                httpGetFormData(colliderMeshFilePath, nodesIndex.UnusedOffset, nodesIndex.Stage, ref FileBuffer);
                nodesIndex.ParseMeshBuffer(ref FileBuffer, _colliderData.ChunkIndex);
            }
        }

        /// <summary>
        /// Loads every cell of the level map synchronously on the calling thread, one after
        /// another, then queues it. Queue order follows the dictionary's enumeration order. An
        /// empty map gives an empty queue.
        /// </summary>
        internal Queue<SplatRenderer> BuildCellQueueAll(int level)
        {
            Queue<SplatRenderer> cellQueue = new Queue<SplatRenderer>();
            Dictionary<uint, SplatRenderer> levelCells = _nNodeMgr.GetLevelMap(level);
            if (bFromLocal)
            {
                foreach (SplatRenderer cell in levelCells.Values)
                {
                    loadCellLocal(cell);
                    cellQueue.Enqueue(cell);
                }
            }
            else
            {
                foreach (SplatRenderer cell in levelCells.Values)
                {
                    loadCellRemote(cell);
                    cellQueue.Enqueue(cell);
                }
            }
            return cellQueue;
        }

        /// <summary>
        /// Same as BuildCellQueueAll, except the cells come from GetLevelNodes instead of
        /// GetLevelMap.
        /// </summary>
        internal Queue<SplatRenderer> BuildCellQueueFromMap(int level)
        {
            Queue<SplatRenderer> cellQueue = new Queue<SplatRenderer>();
            Dictionary<uint, SplatRenderer> levelCells = _nNodeMgr.GetLevelNodes(level);
            if (bFromLocal)
            {
                foreach (SplatRenderer cell in levelCells.Values)
                {
                    loadCellLocal(cell);
                    cellQueue.Enqueue(cell);
                }
            }
            else
            {
                foreach (SplatRenderer cell in levelCells.Values)
                {
                    loadCellRemote(cell);
                    cellQueue.Enqueue(cell);
                }
            }
            return cellQueue;
        }

        /// <summary>
        /// Loads a single cell from disk or server according to bFromLocal. The call blocks until
        /// the bytes have been handed to the cell.
        /// </summary>
        internal void LoadCellDispatch(SplatRenderer nodesIndex)
        {
            if (bFromLocal)
            {
                loadCellLocal(nodesIndex);
                return;
            }
            loadCellRemote(nodesIndex);
        }

        /// <summary>
        /// Behaves exactly like LoadCellDispatch.
        /// </summary>
        internal void LoadCellDispatchAlt(SplatRenderer nodesIndex)
        {
            if (bFromLocal)
            {
                loadCellLocal(nodesIndex);
                return;
            }
            loadCellRemote(nodesIndex);
        }

        /// <summary>
        /// pendingTicks is used as the byte offset into data.bin and gpuSlotCount as the byte
        /// length. The shcoef range scales both by Config.MinLodLevel. Example: pendingTicks 1000
        /// and gpuSlotCount 500 with a factor k read shcoef bytes 1000k up to, but not including,
        /// 1500k. The shcoef file is used only when rendering asks for it and bPortable is true.
        /// </summary>
        private void loadCellLocal(SplatRenderer nodesIndex)
        {
            if (_render.EnableShcoef && bPortable)
            {
                List<Task<bool>> tasks = new List<Task<bool>>();
                byte[] FileBuffer = new byte[nodesIndex.gpuSlotCount];//node_data
                // Both reads run in parallel on the thread pool. Each opens its own FileStream,
                // and the buffers are allocated up front because the local reader fills them in
                // place.
                tasks.Add(Task.Run(() => httpGetFormDataFromLocalFile(splat3DDataFilePath, nodesIndex.pendingTicks, nodesIndex.gpuSlotCount, ref FileBuffer)));

                byte[] FileBuffer2 = new byte[nodesIndex.gpuSlotCount * Config.MinLodLevel];//shcoef
                tasks.Add(Task.Run(() => httpGetFormDataFromLocalFile(splat3DShcoefFilePath, nodesIndex.pendingTicks * Config.MinLodLevel, nodesIndex.gpuSlotCount * Config.MinLodLevel, ref FileBuffer2)));

                // Blocks until both reads finish, so both buffers are complete before the cell
                // takes them.
                Task.WhenAll(tasks).Wait();

                nodesIndex.SetSplatDataPair(ref FileBuffer, ref FileBuffer2);
            }
            else
            {
                byte[] FileBuffer = new byte[nodesIndex.gpuSlotCount];
                httpGetFormDataFromLocalFile(splat3DDataFilePath, nodesIndex.pendingTicks, nodesIndex.gpuSlotCount, ref FileBuffer);

                nodesIndex.SetSplatData(ref FileBuffer);
            }
        }

        /// <summary>
        /// Same byte ranges as loadCellLocal, but fetched by HTTP range requests.
        /// </summary>
        private void loadCellRemote(SplatRenderer nodesIndex)
        {
            if (_render.EnableShcoef && bPortable)
            {
                List<Task<bool>> tasks = new List<Task<bool>>();
                byte[] FileBuffer = new byte[1];//node_data
                // The lambda passes the captured local FileBuffer by ref, so the array that
                // httpGetFormData creates replaces the 1-byte placeholder in this method's
                // variable. After the wait, the variable holds the downloaded bytes.
                tasks.Add(Task.Run(() => httpGetFormData(splat3DDataFilePath, nodesIndex.pendingTicks, nodesIndex.gpuSlotCount, ref FileBuffer)));

                byte[] FileBuffer2 = new byte[1];//shcoef
                tasks.Add(Task.Run(() => httpGetFormData(splat3DShcoefFilePath, nodesIndex.pendingTicks * Config.MinLodLevel, nodesIndex.gpuSlotCount * Config.MinLodLevel, ref FileBuffer2)));

                // Blocks until both downloads end. An exception thrown outside httpGetFormData's
                // try, such as from request creation, resurfaces here wrapped in an
                // AggregateException.
                Task.WhenAll(tasks).Wait();

                nodesIndex.SetSplatDataPair(ref FileBuffer, ref FileBuffer2);
            }
            else
            {
                byte[] FileBuffer = new byte[1];
                // Runs on the calling thread. If the download fails, the cell still receives the
                // 1-byte placeholder.
                httpGetFormData(splat3DDataFilePath, nodesIndex.pendingTicks, nodesIndex.gpuSlotCount, ref FileBuffer);

                nodesIndex.SetSplatData(ref FileBuffer);
            }
        }

    }
}
