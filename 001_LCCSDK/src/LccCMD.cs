/*
 * Turns fixed strings into Unity shader property IDs with Shader.PropertyToID and stores each ID
 * in one of the forty static fields PropertyId01 through PropertyId40 of ShaderPropertyIds. Each
 * of the eight Cache methods assigns every one of those forty fields, so all of them write the
 * same shared state, and whichever method ran last decides what every field holds. The methods
 * take no input and return nothing, and they differ only in which string goes to which field. The
 * strings mix keyword-style names, file names, header lines ending in line breaks and message
 * text, and each one is registered only as a name, without formatting or parsing.
 */
using UnityEngine;

internal partial class ShaderPropertyIds
{
	/// <summary>
	/// Fills all forty fields from the first string set. The lines run 01 to 09, then 12 to 19, 22,
	/// 20, 21, 10, 11 and 23 to 40. Each field is written exactly once here, so moving a line
	/// changes no field's name. Some names repeat: "collision_bak.lci" goes to both PropertyId14
	/// and PropertyId16, and "_HMIX" goes to both PropertyId17 and PropertyId10. PropertyToID gives
	/// the same ID for the same string, so each of those pairs ends up holding equal values.
	/// </summary>
	internal static void CacheGpuSorterIds()
	{
		PropertyId01 = Shader.PropertyToID(" ");
		PropertyId02 = Shader.PropertyToID("gpusorter.compute");
		PropertyId03 = Shader.PropertyToID("point_cloud.ply");
		PropertyId04 = Shader.PropertyToID("opacity");
		PropertyId05 = Shader.PropertyToID("\n");
		PropertyId06 = Shader.PropertyToID("AspxAutoDetectCookieSupport");
		PropertyId07 = Shader.PropertyToID("Error reading Envrionment.bin");
		// The \n escape is part of the registered name, so this ID belongs to the text with a
		// trailing line break, not to the same text without one.
		PropertyId08 = Shader.PropertyToID("property float f_rest_30\n");
		PropertyId09 = Shader.PropertyToID("drone");
		PropertyId12 = Shader.PropertyToID("property float f_rest_3\n");
		PropertyId13 = Shader.PropertyToID("_CLIP2D");
		PropertyId14 = Shader.PropertyToID("collision_bak.lci");
		PropertyId15 = Shader.PropertyToID("_clipPlaneNormal");
		PropertyId16 = Shader.PropertyToID("collision_bak.lci");
		PropertyId17 = Shader.PropertyToID("_HMIX");
		PropertyId18 = Shader.PropertyToID("lcctemp");
		PropertyId19 = Shader.PropertyToID(": ");
		PropertyId22 = Shader.PropertyToID("envscale");
		PropertyId20 = Shader.PropertyToID("Clip 3D structure can not be null or 3D list count can not less than 1 ! ");
		// Nothing fills in the {0} placeholder here; the braces and digit are registered literally
		// as part of the name, exactly as in the other "count can not greater than" strings below.
		PropertyId21 = Shader.PropertyToID("Structure count can not greater than {0} ! ");
		PropertyId10 = Shader.PropertyToID("_HMIX");
		PropertyId11 = Shader.PropertyToID("not implement !!!");
		PropertyId23 = Shader.PropertyToID("_CMIX");
		PropertyId24 = Shader.PropertyToID("property float f_rest_20\n");
		// The "\\" literal is a C# escape, so the registered name is a single backslash character.
		PropertyId25 = Shader.PropertyToID("\\");
		// The same "environment.bin" name lands in different fields depending on the method:
		// PropertyId26 here, PropertyId37 in CacheBitonicSorterIds, PropertyId28 in
		// CacheSortKeyIds and CacheSplatDataIds, and PropertyId34 in CacheHistogramIds. Code that
		// expects this ID in a given field depends on which Cache method ran last.
		PropertyId26 = Shader.PropertyToID("environment.bin");
		PropertyId27 = Shader.PropertyToID("_lccdata");
		PropertyId28 = Shader.PropertyToID("property float f_rest_24\n");
		PropertyId29 = Shader.PropertyToID(" ");
		PropertyId30 = Shader.PropertyToID("application/octet-stream");
		PropertyId31 = Shader.PropertyToID("None");
		PropertyId32 = Shader.PropertyToID("\n");
		PropertyId33 = Shader.PropertyToID("comment miny ");
		PropertyId34 = Shader.PropertyToID("GET");
		PropertyId35 = Shader.PropertyToID(" ");
		PropertyId36 = Shader.PropertyToID("property float f_rest_41\n");
		PropertyId37 = Shader.PropertyToID("shader_StandaloneWindows64");
		PropertyId38 = Shader.PropertyToID("_");
		PropertyId39 = Shader.PropertyToID(" ");
		// "CMDBuffer" is also written to PropertyId40 by CacheSplatIds, so after either of these
		// two methods PropertyId40 holds the same ID.
		PropertyId40 = Shader.PropertyToID("CMDBuffer");
	}

	/// <summary>
	/// Overwrites the same forty fields with a second string set, replacing whatever an earlier
	/// Cache call left there. Despite the sorter name, the names it registers include message text,
	/// file names, platform tags and header lines. Within this method "/" is given to both
	/// PropertyId18 and PropertyId25, so those two fields hold equal IDs afterward.
	/// </summary>
	internal static void CacheBitonicSorterIds()
	{
		PropertyId01 = Shader.PropertyToID("Error reading collider mesh.");
		PropertyId02 = Shader.PropertyToID(" ");
		PropertyId03 = Shader.PropertyToID("GET");
		PropertyId04 = Shader.PropertyToID("property float x\n");
		PropertyId05 = Shader.PropertyToID("shader_StandaloneOSX");
		PropertyId06 = Shader.PropertyToID("\n");
		PropertyId07 = Shader.PropertyToID("property float f_rest_11\n");
		PropertyId08 = Shader.PropertyToID("Signature:");
		PropertyId09 = Shader.PropertyToID(" ");
		PropertyId12 = Shader.PropertyToID("_DX11");
		PropertyId13 = Shader.PropertyToID("property float f_rest_1\n");
		PropertyId14 = Shader.PropertyToID("DeviceRadixPassHistogram");
		PropertyId15 = Shader.PropertyToID("appkey is invalid,errorCode:06 ");
		PropertyId16 = Shader.PropertyToID(" ");
		PropertyId17 = Shader.PropertyToID("bitonicsorter.compute");
		PropertyId18 = Shader.PropertyToID("/");
		PropertyId19 = Shader.PropertyToID("lcctemp");
		PropertyId22 = Shader.PropertyToID("comment scalex 1\n");
		PropertyId20 = Shader.PropertyToID("property float f_rest_17\n");
		PropertyId21 = Shader.PropertyToID("_CLIPAEC");
		PropertyId10 = Shader.PropertyToID("1");
		PropertyId11 = Shader.PropertyToID("http");
		PropertyId23 = Shader.PropertyToID("Clip 2D structure can not be null or 2D list count can not less than 1 ! ");
		PropertyId24 = Shader.PropertyToID("_CNULL");
		PropertyId25 = Shader.PropertyToID("/");
		PropertyId26 = Shader.PropertyToID("");
		PropertyId27 = Shader.PropertyToID("web server data load error");
		PropertyId28 = Shader.PropertyToID("Quality");
		PropertyId29 = Shader.PropertyToID("_CMIX");
		PropertyId30 = Shader.PropertyToID(" ");
		PropertyId31 = Shader.PropertyToID("Highlight 3D geometry count can not be 0 ! ");
		PropertyId32 = Shader.PropertyToID("Structure count can not greater than {0} ! ");
		// "_hMix" differs only in case from the "_HMIX" used in CacheGpuSorterIds. Shader property
		// names are case-sensitive, so the two strings give different IDs.
		PropertyId33 = Shader.PropertyToID("_hMix");
		PropertyId34 = Shader.PropertyToID("b_passHist");
		PropertyId35 = Shader.PropertyToID("index.bin");
		PropertyId36 = Shader.PropertyToID("property float f_rest_42\n");
		PropertyId37 = Shader.PropertyToID("environment.bin");
		PropertyId38 = Shader.PropertyToID("No current element!");
		PropertyId39 = Shader.PropertyToID("Highlight 2D structure can not be null or 2D list count can not less than 1 ! ");
		PropertyId40 = Shader.PropertyToID("watermark.shader");
	}

	/// <summary>
	/// Replaces all forty fields again. Four names are repeated within the method: the "Structure
	/// count" message at PropertyId01 and PropertyId13, "SortDistance" at PropertyId12 and
	/// PropertyId26, "_envSplatCount" at PropertyId05 and PropertyId34, and the "Clip 2D list
	/// count" message at PropertyId14 and PropertyId30. That leaves at most thirty-six distinct IDs
	/// across the forty fields.
	/// </summary>
	internal static void CacheSortDistanceIds()
	{
		PropertyId01 = Shader.PropertyToID("Structure count can not greater than {0} ! ");
		// The {0}, {1} and {2} placeholders are not formatted here; the whole text, placeholders
		// included, is the registered name.
		PropertyId02 = Shader.PropertyToID("LRU {0} free memory(MB): {1} {2}");
		PropertyId03 = Shader.PropertyToID("comment maxz ");
		PropertyId04 = Shader.PropertyToID("Mix structure can not be null or list count can not less than 1 ! ");
		PropertyId05 = Shader.PropertyToID("_envSplatCount");
		PropertyId06 = Shader.PropertyToID("ply");
		PropertyId07 = Shader.PropertyToID("property float f_rest_5\n");
		PropertyId08 = Shader.PropertyToID("_SortDistances");
		PropertyId09 = Shader.PropertyToID(" ");
		PropertyId12 = Shader.PropertyToID("SortDistance");
		PropertyId13 = Shader.PropertyToID("Structure count can not greater than {0} ! ");
		PropertyId14 = Shader.PropertyToID("Clip 2D list count can not greater than {0} ! ");
		PropertyId15 = Shader.PropertyToID("_CMIX");
		PropertyId16 = Shader.PropertyToID("pointsrender.shader");
		PropertyId17 = Shader.PropertyToID("points");
		PropertyId18 = Shader.PropertyToID("_hMix");
		PropertyId19 = Shader.PropertyToID("property float f_rest_26\n");
		PropertyId22 = Shader.PropertyToID("property float f_rest_36\n");
		PropertyId20 = Shader.PropertyToID("property float f_rest_9\n");
		PropertyId21 = Shader.PropertyToID("_SHCOEF");
		PropertyId10 = Shader.PropertyToID("collision.lci");
		PropertyId11 = Shader.PropertyToID("\n");
		PropertyId23 = Shader.PropertyToID("property float opacity\n");
		PropertyId24 = Shader.PropertyToID("Error reading collider mesh.");
		PropertyId25 = Shader.PropertyToID("Clip 3D structure can not be null or 3D list count can not less than 1 ! ");
		PropertyId26 = Shader.PropertyToID("SortDistance");
		PropertyId27 = Shader.PropertyToID("comment shiftz 0\n");
		PropertyId28 = Shader.PropertyToID("property float rot_3\n");
		PropertyId29 = Shader.PropertyToID("comment miny ");
		PropertyId30 = Shader.PropertyToID("Clip 2D list count can not greater than {0} ! ");
		PropertyId31 = Shader.PropertyToID("F1");
		PropertyId32 = Shader.PropertyToID("shader_StandaloneOSX");
		PropertyId33 = Shader.PropertyToID("\n");
		PropertyId34 = Shader.PropertyToID("_envSplatCount");
		PropertyId35 = Shader.PropertyToID("unknow error !");
		PropertyId36 = Shader.PropertyToID("_vfxOriginW");
		// The spaces are part of the name, so "0 0 0" is registered as one five-character string.
		PropertyId37 = Shader.PropertyToID("0 0 0");
		PropertyId38 = Shader.PropertyToID("_hPolygons");
		PropertyId39 = Shader.PropertyToID("b_altPayload");
		PropertyId40 = Shader.PropertyToID("_clipPlanePoint");
	}

	/// <summary>
	/// Replaces all forty fields once more. This set repeats the most: ".ply" fills PropertyId04,
	/// PropertyId05 and PropertyId38, "_Focal" fills PropertyId06 and PropertyId39, "_HNULL" fills
	/// PropertyId10 and PropertyId11, "_CTexArray" fills PropertyId26 and PropertyId31, and
	/// "_CLIP2D" fills PropertyId22 and PropertyId33. After this call, fields with different
	/// numbers can hold the same ID.
	/// </summary>
	internal static void CacheSortKeyIds()
	{
		PropertyId01 = Shader.PropertyToID("_SortKeys");
		PropertyId02 = Shader.PropertyToID("_ValueBuffer");
		PropertyId03 = Shader.PropertyToID("_CLIP3D");
		// ".ply" with its leading dot is a different string from the "ply" used in
		// CacheSortDistanceIds, so the two produce different IDs.
		PropertyId04 = Shader.PropertyToID(".ply");
		PropertyId05 = Shader.PropertyToID(".ply");
		PropertyId06 = Shader.PropertyToID("_Focal");
		PropertyId07 = Shader.PropertyToID("_SemanticColor");
		PropertyId08 = Shader.PropertyToID("Mix structure can not be null or list count can not less than 1 ! ");
		PropertyId09 = Shader.PropertyToID("Queue is empty!");
		PropertyId12 = Shader.PropertyToID(" ");
		PropertyId13 = Shader.PropertyToID("_KeyBuffer");
		PropertyId14 = Shader.PropertyToID(" ");
		PropertyId15 = Shader.PropertyToID("/");
		PropertyId16 = Shader.PropertyToID("property float rot_2\n");
		PropertyId17 = Shader.PropertyToID("envvisionos.shader");
		PropertyId18 = Shader.PropertyToID(" ");
		PropertyId19 = Shader.PropertyToID(" ");
		PropertyId22 = Shader.PropertyToID("_CLIP2D");
		PropertyId20 = Shader.PropertyToID("_LCC3DGS");
		PropertyId21 = Shader.PropertyToID("\n");
		PropertyId10 = Shader.PropertyToID("_HNULL");
		PropertyId11 = Shader.PropertyToID("_HNULL");
		PropertyId23 = Shader.PropertyToID("property float f_rest_8\n");
		PropertyId24 = Shader.PropertyToID("load appkey from network error !");
		PropertyId25 = Shader.PropertyToID("comment epsg 0\n");
		PropertyId26 = Shader.PropertyToID("_CTexArray");
		PropertyId27 = Shader.PropertyToID("property float scale_1\n");
		PropertyId28 = Shader.PropertyToID("environment.bin");
		PropertyId29 = Shader.PropertyToID("appkey is invalid,errorCode:05 ");
		PropertyId30 = Shader.PropertyToID("lcctemp");
		PropertyId31 = Shader.PropertyToID("_CTexArray");
		PropertyId32 = Shader.PropertyToID("property float f_rest_15\n");
		PropertyId33 = Shader.PropertyToID("_CLIP2D");
		PropertyId34 = Shader.PropertyToID("Highlight 3D list count can not greater than {0} ! ");
		PropertyId35 = Shader.PropertyToID("comment maxy ");
		PropertyId36 = Shader.PropertyToID(" ");
		PropertyId37 = Shader.PropertyToID("comment offsetz ");
		PropertyId38 = Shader.PropertyToID(".ply");
		PropertyId39 = Shader.PropertyToID("_Focal");
		PropertyId40 = Shader.PropertyToID("collision.lci");
	}

	/// <summary>
	/// Replaces all forty fields. "_VFXMIX" goes to both PropertyId14 and PropertyId10, "_HNULL" to
	/// both PropertyId37 and PropertyId38, and the "Structure count" message to both PropertyId21
	/// and PropertyId39. Each of those pairs holds equal IDs once the method returns.
	/// </summary>
	internal static void CacheHistogramIds()
	{
		PropertyId01 = Shader.PropertyToID("b_passHist");
		PropertyId02 = Shader.PropertyToID(" ");
		PropertyId03 = Shader.PropertyToID("_CLIP3D");
		PropertyId04 = Shader.PropertyToID("Clip 3D geometry count can not be 0 ! ");
		PropertyId05 = Shader.PropertyToID("drone_l2");
		PropertyId06 = Shader.PropertyToID("_CTexArray");
		PropertyId07 = Shader.PropertyToID("application/octet-stream");
		PropertyId08 = Shader.PropertyToID(" ");
		PropertyId09 = Shader.PropertyToID(" ");
		PropertyId12 = Shader.PropertyToID("property float f_rest_9\n");
		PropertyId13 = Shader.PropertyToID("lcctemp");
		PropertyId14 = Shader.PropertyToID("_VFXMIX");
		PropertyId15 = Shader.PropertyToID("property float f_rest_35\n");
		PropertyId16 = Shader.PropertyToID("http");
		PropertyId17 = Shader.PropertyToID("/");
		PropertyId18 = Shader.PropertyToID("_ScreenP");
		PropertyId19 = Shader.PropertyToID("comment dataType None\n");
		PropertyId22 = Shader.PropertyToID("_MatinvMVP");
		PropertyId20 = Shader.PropertyToID("property float f_rest_4\n");
		PropertyId21 = Shader.PropertyToID("Structure count can not greater than {0} ! ");
		PropertyId10 = Shader.PropertyToID("_VFXMIX");
		PropertyId11 = Shader.PropertyToID(" ");
		PropertyId23 = Shader.PropertyToID("_CNULL");
		PropertyId24 = Shader.PropertyToID("NOT supported platform !");
		PropertyId25 = Shader.PropertyToID("\n");
		PropertyId26 = Shader.PropertyToID("SortDistance");
		PropertyId27 = Shader.PropertyToID("property float scale_1\n");
		PropertyId28 = Shader.PropertyToID("bytes");
		PropertyId29 = Shader.PropertyToID("b_sort");
		PropertyId30 = Shader.PropertyToID("property float f_rest_0\n");
		PropertyId31 = Shader.PropertyToID("x");
		PropertyId32 = Shader.PropertyToID("property float f_rest_37\n");
		PropertyId33 = Shader.PropertyToID("1");
		PropertyId34 = Shader.PropertyToID("environment.bin");
		PropertyId35 = Shader.PropertyToID("Highlight 2D structure can not be null or 2D list count can not less than 1 ! ");
		PropertyId36 = Shader.PropertyToID("comment scalez ");
		PropertyId37 = Shader.PropertyToID("_HNULL");
		PropertyId38 = Shader.PropertyToID("_HNULL");
		PropertyId39 = Shader.PropertyToID("Structure count can not greater than {0} ! ");
		PropertyId40 = Shader.PropertyToID(" ");
	}

	/// <summary>
	/// Replaces all forty fields. "GET" is written to PropertyId03 and PropertyId11, and "l2" to
	/// PropertyId05 and PropertyId18, so each pair shares one ID. The two "\n" lines register a
	/// one-character line-break name, the same one used by several other methods.
	/// </summary>
	internal static void CacheSplatIds()
	{
		PropertyId01 = Shader.PropertyToID("comment shiftz ");
		PropertyId02 = Shader.PropertyToID("0");
		PropertyId03 = Shader.PropertyToID("GET");
		PropertyId04 = Shader.PropertyToID("Quality");
		PropertyId05 = Shader.PropertyToID("l2");
		PropertyId06 = Shader.PropertyToID("_SplatCount");
		PropertyId07 = Shader.PropertyToID(" ");
		PropertyId08 = Shader.PropertyToID("\n");
		PropertyId09 = Shader.PropertyToID("application/octet-stream");
		PropertyId12 = Shader.PropertyToID("_ZTest");
		// "SHA256" is only registered as a name here; no hashing is done with it.
		PropertyId13 = Shader.PropertyToID("SHA256");
		PropertyId14 = Shader.PropertyToID("property float f_rest_40\n");
		PropertyId15 = Shader.PropertyToID("\n");
		PropertyId16 = Shader.PropertyToID("0 0 0");
		PropertyId17 = Shader.PropertyToID("property float f_rest_27\n");
		PropertyId18 = Shader.PropertyToID("l2");
		PropertyId19 = Shader.PropertyToID("_CMIX");
		PropertyId22 = Shader.PropertyToID("envSplatData");
		PropertyId20 = Shader.PropertyToID(" ");
		PropertyId21 = Shader.PropertyToID("comment offsetz ");
		PropertyId10 = Shader.PropertyToID("/");
		PropertyId11 = Shader.PropertyToID("GET");
		PropertyId23 = Shader.PropertyToID("_envSplatIndex");
		PropertyId24 = Shader.PropertyToID("_CLIPPLANE");
		PropertyId25 = Shader.PropertyToID("points");
		PropertyId26 = Shader.PropertyToID("b_globalHist");
		PropertyId27 = Shader.PropertyToID("\n");
		PropertyId28 = Shader.PropertyToID("property float f_rest_25\n");
		PropertyId29 = Shader.PropertyToID("_CLIP3D");
		PropertyId30 = Shader.PropertyToID("splatData");
		PropertyId31 = Shader.PropertyToID("comment miny ");
		PropertyId32 = Shader.PropertyToID("_LCC3DGS");
		PropertyId33 = Shader.PropertyToID("\n");
		PropertyId34 = Shader.PropertyToID("_ValueBuffer");
		PropertyId35 = Shader.PropertyToID("Failed to load watermark! ");
		PropertyId36 = Shader.PropertyToID("Queue is empty!");
		PropertyId37 = Shader.PropertyToID("lcc");
		PropertyId38 = Shader.PropertyToID(" error !");
		PropertyId39 = Shader.PropertyToID("Error reading collider mesh.");
		PropertyId40 = Shader.PropertyToID("CMDBuffer");
	}

	/// <summary>
	/// Replaces all forty fields. "_SHCOEF" is written to both PropertyId18 and PropertyId25, so
	/// after this call those two fields are equal. Names such as "_CLIP3D", "_CNULL" and "_CMIX"
	/// also appear in other methods under other field numbers.
	/// </summary>
	internal static void CacheRenderIds()
	{
		PropertyId01 = Shader.PropertyToID("lccrendereditor.shader");
		PropertyId02 = Shader.PropertyToID("comment offsetx 0\n");
		PropertyId03 = Shader.PropertyToID("Illegal collision file format");
		PropertyId04 = Shader.PropertyToID("\n");
		PropertyId05 = Shader.PropertyToID("_ScreenP");
		PropertyId06 = Shader.PropertyToID("e_threadBlocks");
		PropertyId07 = Shader.PropertyToID("Signature:");
		PropertyId08 = Shader.PropertyToID("_SplatSH");
		PropertyId09 = Shader.PropertyToID("Error reading collider mesh.");
		PropertyId12 = Shader.PropertyToID("http");
		PropertyId13 = Shader.PropertyToID("1");
		PropertyId14 = Shader.PropertyToID("Structure count can not greater than {0} ! ");
		PropertyId15 = Shader.PropertyToID("comment scaley ");
		PropertyId16 = Shader.PropertyToID("\n");
		PropertyId17 = Shader.PropertyToID("Highlight 2D list count can not greater than {0} ! ");
		PropertyId18 = Shader.PropertyToID("_SHCOEF");
		PropertyId19 = Shader.PropertyToID(" ");
		PropertyId22 = Shader.PropertyToID(" ");
		PropertyId20 = Shader.PropertyToID("property float f_rest_13\n");
		PropertyId21 = Shader.PropertyToID(" ");
		PropertyId10 = Shader.PropertyToID(" ");
		PropertyId11 = Shader.PropertyToID("property float f_rest_36\n");
		PropertyId23 = Shader.PropertyToID("SortDistance");
		PropertyId24 = Shader.PropertyToID("Collider mesh doesn't exist !");
		PropertyId25 = Shader.PropertyToID("_SHCOEF");
		PropertyId26 = Shader.PropertyToID("_TexArray");
		PropertyId27 = Shader.PropertyToID("Clip 3D list count can not greater than {0} ! ");
		PropertyId28 = Shader.PropertyToID("_H3D");
		PropertyId29 = Shader.PropertyToID(" ");
		PropertyId30 = Shader.PropertyToID("comment scalex ");
		// "F1" looks like a numeric format specifier, but nothing formats a value with it here; it
		// is registered as a plain two-character name.
		PropertyId31 = Shader.PropertyToID("F1");
		PropertyId32 = Shader.PropertyToID("_CNULL");
		PropertyId33 = Shader.PropertyToID("_CLIP3D");
		PropertyId34 = Shader.PropertyToID("comment maxy ");
		PropertyId35 = Shader.PropertyToID("shader_StandaloneOSX");
		PropertyId36 = Shader.PropertyToID("_SEMANTIC");
		PropertyId37 = Shader.PropertyToID("_CMIX");
		PropertyId38 = Shader.PropertyToID(" ");
		PropertyId39 = Shader.PropertyToID("load appkey from network error !");
		PropertyId40 = Shader.PropertyToID("_VFXMIX");
	}

	/// <summary>
	/// Replaces all forty fields with the last string set. "_CLIP2D" goes to both PropertyId09 and
	/// PropertyId39, and "x" goes to both PropertyId26 and PropertyId40. "_TexArray" at
	/// PropertyId32 and "_CTexArray" at PropertyId31 are different strings and so get different
	/// IDs.
	/// </summary>
	internal static void CacheSplatDataIds()
	{
		PropertyId01 = Shader.PropertyToID("_3DGS");
		PropertyId02 = Shader.PropertyToID("splatSH");
		PropertyId03 = Shader.PropertyToID("property float f_rest_15\n");
		PropertyId04 = Shader.PropertyToID("_MatinvMVP");
		PropertyId05 = Shader.PropertyToID("property float rot_2\n");
		PropertyId06 = Shader.PropertyToID("_clipPlanePoint");
		PropertyId07 = Shader.PropertyToID("comment epsg 0\n");
		PropertyId08 = Shader.PropertyToID("envSplatData");
		PropertyId09 = Shader.PropertyToID("_CLIP2D");
		PropertyId12 = Shader.PropertyToID(" ");
		PropertyId13 = Shader.PropertyToID("property float y\n");
		PropertyId14 = Shader.PropertyToID(" ");
		PropertyId15 = Shader.PropertyToID("\"}");
		PropertyId16 = Shader.PropertyToID("_SHCOEF");
		// The escaped quotes become literal quote characters in the registered name. Nothing here
		// joins this string with the "\"}" string above it.
		PropertyId17 = Shader.PropertyToID("{\"appKey\":\"");
		PropertyId18 = Shader.PropertyToID("property.csv");
		PropertyId19 = Shader.PropertyToID("comment scalex 1\n");
		PropertyId22 = Shader.PropertyToID("Signature:");
		PropertyId20 = Shader.PropertyToID("Clip 2D structure can not be null or 2D list count can not less than 1 ! ");
		PropertyId21 = Shader.PropertyToID("_Total");
		PropertyId10 = Shader.PropertyToID("property float f_rest_42\n");
		PropertyId11 = Shader.PropertyToID(" error !");
		// This address string is used only as a property name; PropertyToID turns it into an ID
		// and makes no request with it.
		PropertyId23 = Shader.PropertyToID("https://api-gw.vendor.example/front-api/dev/sdk/authentication");
		PropertyId24 = Shader.PropertyToID("comment maxx ");
		PropertyId25 = Shader.PropertyToID("envSortIndices");
		PropertyId26 = Shader.PropertyToID("x");
		PropertyId27 = Shader.PropertyToID("AspxAutoDetectCookieSupport");
		PropertyId28 = Shader.PropertyToID("environment.bin");
		PropertyId29 = Shader.PropertyToID("bytes");
		PropertyId30 = Shader.PropertyToID("gpusorter.compute");
		PropertyId31 = Shader.PropertyToID("_CTexArray");
		PropertyId32 = Shader.PropertyToID("_TexArray");
		PropertyId33 = Shader.PropertyToID(" ");
		PropertyId34 = Shader.PropertyToID("_H2D");
		PropertyId35 = Shader.PropertyToID("GET");
		PropertyId36 = Shader.PropertyToID("SortIndices");
		PropertyId37 = Shader.PropertyToID("_lccdata");
		PropertyId38 = Shader.PropertyToID("application/json");
		PropertyId39 = Shader.PropertyToID("_CLIP2D");
		PropertyId40 = Shader.PropertyToID("x");
	}
}
