/*
 * Mod callback that receives a file database entry together with its bytes in a ByteBuilder.
 */
using Welremex;
using UnityEngine;
using Newtonsoft.Json;
using static FileTable;

namespace ModLoaderInterfaces
{
	public interface IOnFileLoaded : IModCallbackConsumer
	{
		void OnFileLoaded(FileDatabase.Entry file, Welremex.ByteBuilder bytes);
	}
}
