/*
 * Runs a command loop that lets another process create, call and inspect .NET objects through a
 * pair of message queues. Listen reads a command string from the read queue, then that command's
 * operands, and writes a result code followed by a payload to the write queue. GetObjectFromQueue
 * decodes typed arguments into ParamObject instances, and PutObjectIntoQueue encodes return values
 * with the same type tags. Live objects are kept in an id-to-object table shared by the decoder,
 * the encoder and the command handlers, so an id returned by one command can be passed to later
 * ones. Assemblies are loaded on demand and cached by LoadAssembly.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows.Forms;

namespace invoker
{
	/// <summary>
	/// Owns the two queues, the object table, the assembly cache and the optional log writer;
	/// Dispose closes only the log writer.
	/// </summary>
	public class Listener : IDisposable
	{
		// 結果
		enum Result
		{
			/// <summary>
			/// Every reply starts with one of these codes written as an int; the peer must use the
			/// same numeric values.
			/// </summary>
			Success		= 4096,	// 0x1000
			Success2	= 8192,	// 0x2000
			Fail		= 4095,	// 0x0fff
			Exception	= 3839,	// 0x0eff
		};

		/// <summary>
		/// Sent in the high 16 bits of each argument's type word, so a type word of 0x00010000
		/// means an INT32 passed by reference.
		/// </summary>
		enum PassTypeId
		{
			DOTNET_BYVAL	= 0x0000,
			DOTNET_BYREF	= 0x0001,
		}
		// 型
		private enum TypeId
		{
			/// <summary>
			/// Sent in the low 16 bits of each type word, both in arguments and in return values,
			/// so these numbers must stay in step with the peer's table.
			/// </summary>
			DOTNET_INT32	= 0,
			DOTNET_UINT32	= 1,
			DOTNET_BOOL		= 2,
			DOTNET_INT16	= 3,
			DOTNET_UINT16	= 4,
			DOTNET_BYTE		= 5,
			DOTNET_SBYTE	= 6,
			DOTNET_SINGLE	= 7,
			DOTNET_DOUBLE	= 8,
			DOTNET_CHAR		= 9,
			DOTNET_INTPTR	= 10,
			DOTNET_UINTPTR	= 11,
			DOTNET_STRING	= 12,
			DOTNET_BYTEARY	= 13,
			DOTNET_DATETIME	= 14,
			DOTNET_OBJECT	= 15,
			DOTNET_ENUM		= 16,
			DOTNET_VOID		= 17,
			DOTNET_NULL     = 18,
			DOTNET_INT64    = 19,
			DOTNET_UINT64   = 20,
		}
		// パラメータクラス(参照オブジェクトと型を持つ)
		private class ParamObject
		{
			/// <summary>
			/// The decoded argument value; for by-reference arguments it is the value before the
			/// call, and the updated value lives in the object array passed to Invoke.
			/// </summary>
			private object		obj;
			private Type		objectType;

			/// <summary>
			/// Records the runtime type that reflection lookups match against; a by-reference
			/// argument gets the ByRef form, so an int passed by reference is matched as
			/// Int32&amp;.
			/// </summary>
			public ParamObject( object obj, PassTypeId passTypeId )
			{
				this.obj		= obj;

				if ( obj == null )
				{
					// A null argument has no runtime type, so typeof(Nullable) is recorded; an
					// exact GetConstructor or GetMethod lookup will not match it, which leaves
					// matching to Fits and IsNullFor.
					objectType = typeof(Nullable);
				}
				else
				{
					switch ( passTypeId )
					{
					case PassTypeId.DOTNET_BYREF:	// 参照渡し
						objectType = obj.GetType().MakeByRefType();
						break;
					case PassTypeId.DOTNET_BYVAL:	// 値渡し
					default:
						objectType = obj.GetType();
						break;
					}
				}
			}
			public object Object
			{
				get{ return obj; }
			}
			public Type ObjectType
			{
				get{ return objectType; }
			}
			// null は値型でも参照渡しでもない型に合う
			public bool IsNullFor( Type type )
			{
				// A null argument can bind only to a reference-type parameter passed by value: a
				// string parameter accepts it, while an int or a ref string parameter does not.
				return	obj == null && !type.IsValueType && !type.IsByRef;
			}
			public override string ToString()
			{
				// Produces log text such as "5(System.Int32)" or "null(System.Nullable)".
				string result = Object!=null?Object.ToString():"null";
				result += "(";
				result += ObjectType!=null?ObjectType.ToString():"null";
				result += ")";
				return	result;
			}
		};
		// パラメータクラス(パラメータ配列)
		private class ParamArray : System.Collections.Generic.List<ParamObject>
		{
			/// <summary>
			/// Builds the argument array for Invoke calls in list order; callers keep this array
			/// because reflection writes by-reference results back into it.
			/// </summary>
			public object[]		ToObjectArray()
			{
				object[] values = new object[Count];
				for ( int i = 0; i < Count; i++ )
				{
					values[i] = this[i].Object;
				}

				return	values;
			}
			/// <summary>
			/// Builds the signature used for exact constructor, method and property lookups, one
			/// entry per argument in list order.
			/// </summary>
			public Type[]		ToTypeArray()
			{
				Type[] types = new Type[Count];
				for ( int i = 0; i < Count; i++ )
				{
					types[i] = this[i].ObjectType;
				}

				return	types;
			}
			// 引数が仮引数に合うか
			public bool		Fits( ParameterInfo[] pis )
			{
				// Used when the exact lookup fails: the parameter count must equal the argument
				// count, and each parameter, indexed by its Position, must accept null or be
				// assignable from the argument's recorded type, so an Int32 argument fits an
				// object parameter.
				return	pis.Length == Count && Array.TrueForAll( pis, p => this[p.Position].IsNullFor( p.ParameterType ) || p.ParameterType.IsAssignableFrom( this[p.Position].ObjectType ) );
			}
		};
		// パラメータ解析用例外
		private class EnumException : System.ArgumentException
		{
			/// <summary>
			/// Carried as an argument value rather than thrown, so a bad enum argument can be
			/// reported as a Fail reply after the whole command has been read from the queue.
			/// </summary>
			public EnumException( string message ) : base(message){}
		}

		// キュー
		MessageQueueing.MessageQueue	m_readQueue;
		/// <summary>
		/// Replies go here; each command handler must write exactly one complete reply so that the
		/// peer's reads stay aligned.
		/// </summary>
		MessageQueueing.MessageQueue	m_writeQueue;
		// アセンブリ
		System.Collections.ArrayList	m_assemblies;
		// オブジェクトテーブル
		System.Collections.Hashtable	m_objIdToObj;
		// リソースディレクトリ
		private string	m_dllDir;
		// ログファイル
		StreamWriter	m_sw;

		// オブジェクトID
		int	m_objId = 100;

		// コンストラクタ
		public Listener( string queueName )
		{
			// ログディレクトリ取得
			m_dllDir	= Path.GetDirectoryName( Assembly.GetExecutingAssembly().GetModules()[0].FullyQualifiedName);
			// Logging is enabled only when a file named logging.on sits next to the executing
			// module; the log is overwritten on each start and written as UTF-16.
			if ( File.Exists(Path.Combine(m_dllDir,"logging.on")) )
			{
				try
				{
					m_sw		= new StreamWriter( Path.Combine(m_dllDir,"invokerlog.txt"), false, System.Text.Encoding.Unicode );
					m_sw.AutoFlush = true;
				}
				catch( Exception )
				{
					// ドキュメントフォルダへのログ出力
					string dir	= System.Environment.GetFolderPath( Environment.SpecialFolder.Personal );
					// If the log cannot be created beside the module, the user's Personal folder
					// is tried; a failure here propagates out of the constructor.
					m_sw		= new StreamWriter( Path.Combine(dir,"invokerlog.txt"), false, System.Text.Encoding.Unicode );
					m_sw.AutoFlush = true;
				}
			}

			// dotnetリソースディレクトリ取得
			m_dllDir	= Path.Combine( m_dllDir, "dll.net" );

			// アセンブリ配列初期化
			m_assemblies	= new System.Collections.ArrayList();
			// オブジェクトテーブル初期化
			m_objIdToObj	= new System.Collections.Hashtable();
			// Id 0 is reserved for null, and real objects start at 100, so an OBJECT argument with
			// id 0 decodes to null.
			m_objIdToObj.Add( 0, null );

			// キュー作成(VB と同様 VisualBasic 側から見て読み書きを逆にしている)
			m_readQueue		= new MessageQueueing.MessageQueue( queueName + " Write", true );
			// The queue names are crossed: this side reads from "<name> Write" and writes to
			// "<name> Read", so the peer writes where this side reads.
			m_writeQueue	= new MessageQueueing.MessageQueue( queueName + " Read", false );
		}

		// リスナー
		public void Listen()
		{
			//Listener arguments
			//id		Type		meaning		Type			Object			
			//#CREATE	クラス名	DLL名		クラス引数	
			//#DELETE	オブジェクトID	
			//#GETPROP	オブジェクトID	プロパティ名	プロパティ引数
			//#SETPROP	オブジェクトID	プロパティ名	プロパティ引数	値
			//#INVOKE	オブジェクトID	メソッド名		メソッド引数
			//#INVOKES	クラス名	DLL名	メソッド名	メソッド引数
			//#GETPROPS	クラス名	DLL名	プロパティ名	プロパティ引数
			//#SETPROPS	クラス名	DLL名	プロパティ名	プロパティ引数	値
			//#VERSION
			//#QUIT
			//Listener return codes
			// Success	: object created
			WriteLog("Start Listener");
			// Handles one command per iteration; every branch reads all of its operands before
			// replying, which keeps the read queue aligned even when the command fails.
			while ( true )
			{
				string str	= m_readQueue.ReadString();
				// #QUIT is acknowledged before the loop ends, so the peer receives an answer.
				if ( str == "#QUIT" )
				{
					SetReturnIntoQueue( Result.Success, "OK");
					WriteLog("#QUIT");
					break;
				}
				else if ( str == "#VERSION" )
				{
					// Replies with a fixed version string and no further payload.
					SetReturnIntoQueue( Result.Success, "1.1.0.0");
					WriteLog("#VERSION");
				}
				else if ( str == "#CREATE" )
				{
					string typeName		= m_readQueue.ReadString();
					string libName		= m_readQueue.ReadString();

					// Arguments are read before the type is resolved, because later failures skip
					// to the next command and unread operands would desync the queue.
					ParamArray	prms	= GetObjectsFromQueue();

					WriteLog("#CREATE type="+typeName+" lib="+libName );
					for ( int i = 0; i < prms.Count; i++ )
					{
						WriteLog( "arg" + (i+1) + "=" + prms[i].ToString() );
						// Only the first bad enum argument is reported, so the peer gets a single
						// Fail reply.
						if ( prms[i].ObjectType == typeof(EnumException) )
						{
							SetReturnIntoQueue( Result.Fail, ((EnumException)prms[i].Object).Message );
							break;
						}
					}
					// Skips the rest of the command once the Fail reply has been sent above.
					if ( prms.Exists( p => p.ObjectType == typeof(EnumException) ) )
					{
						continue;
					}

					Type	type	= null;
					try
					{
						// An empty library name searches with Type.GetType; otherwise the assembly
						// is loaded or taken from the cache first.
						type	= GetType( typeName, libName );
					}
					catch ( Exception e )
					{
						SetReturnIntoQueue( Result.Fail, e.Message );
						continue;
					}

					// An exact signature match is tried first; failing that, the first public
					// constructor whose parameters fit the arguments (for example, a null argument
					// for a string parameter) is used.
					ConstructorInfo	type_constructor = type.GetConstructor( prms.ToTypeArray() ) ?? Array.Find( type.GetConstructors(), c => prms.Fits( c.GetParameters() ) );
					if ( type_constructor == null )
					{
						if ( Program.codePage == 932 )
						{
							SetReturnIntoQueue(Result.Fail, "指定された引数のコンストラクタがありません");
						}
						else
						{
							SetReturnIntoQueue(Result.Fail, "Constructor with the specified arguments is not found.");
						}
						continue;
					}
					try
					{
						// The array is kept so that by-reference values updated by the constructor
						// can be sent back below.
						object[]	objs	= prms.ToObjectArray();
						object obj = type_constructor.Invoke( objs );

						// The id is stored before it is written, and the counter only increases,
						// so each created object gets its own id.
						m_objIdToObj.Add( m_objId, obj );
						WriteLog("Created id=" + m_objId );

						m_writeQueue.Write( (int)Result.Success );
						// The reply is Success, the new object id, the count of by-reference
						// arguments, and then an index and a value for each of them.
						m_writeQueue.Write( m_objId++ );

						// Counting first lets the peer know how many index/value pairs follow.
						int refNum	= 0;
						for ( int i = 0; i < prms.Count; i++ )
						{
							if ( prms[i].ObjectType.IsByRef )
							{
								refNum++;
							}
						}
						WriteLog("refNum="+refNum);
						m_writeQueue.Write(refNum);
						if ( refNum > 0 )
						{
							for ( int i = 0; i < prms.Count; i++ )
							{
								// 参照渡しは戻りパラメータに乗せる
								if ( prms[i].ObjectType.IsByRef )
								{
									WriteLog( "arg" + (i+1) + "=" + prms[i].ToString());
									// The zero-based argument index tells the peer which of its
									// variables receives the returned value.
									m_writeQueue.Write(i);
									PutObjectIntoQueue( objs[i] );
								}
							}
						}
					}
					catch (Exception e)
					{
						SetReturnIntoQueue( Result.Fail, e.Message );
					}
				}
				else if ( str == "#DELETE" )
				{
					// The id refers to an object created or returned earlier; ids not in the table
					// read as null and are reported as not found.
					int		objId	= m_readQueue.ReadInt32();

					// A removed id is set to null rather than removed, so deleting it again takes
					// the not-found branch.
					object obj = m_objIdToObj[objId];
					if ( obj != null )
					{
						WriteLog("#DELETE id="+objId+" object="+obj );
						IDisposable disposable	= obj as IDisposable;
						if ( disposable != null )
						{
							// オブジェクトの破棄
							// すでに破棄済みだった場合例外が発生するので抑止する
							try
							{
								disposable.Dispose();
							}
							catch (System.ObjectDisposedException ode)
							{
								WriteLog(ode.Message);
							}
						}
						// オブジェクトテーブルの破棄
						m_objIdToObj[objId] = null;
						// Success is sent even when the object is not disposable; only the table
						// entry is cleared in that case.
						SetReturnIntoQueue( Result.Success, "OK" );
					}
					else
					{
						if ( Program.codePage == 932 )
						{
							SetReturnIntoQueue( Result.Fail, "該当のオブジェクトが見つかりません" );
						}
						else
						{
							SetReturnIntoQueue( Result.Fail, "Object is not found." );
						}
					}
				}
				else if ( str == "#GETPROP" )
				{
					// The operands are the object id, the property name and the index arguments
					// (an empty list for an ordinary property).
					int		objId	= m_readQueue.ReadInt32();
					string	prop	= m_readQueue.ReadString();
					ParamArray	prms	= GetObjectsFromQueue();

					// Every operand is read before the lookup, so a missing object still leaves
					// the queue aligned.
					object obj = m_objIdToObj[objId];
					if ( obj != null )
					{
						WriteLog("#GETPROP id=" + objId + " object=" + obj + " property=" + prop );
						for ( int i = 0; i < prms.Count; i++ )
						{
							WriteLog( "index" + (i+1) + "=" + prms[i].ToString() );
							if ( prms[i].GetType() == typeof(EnumException) )
							{
								SetReturnIntoQueue( Result.Fail, ((EnumException)prms[i].Object).Message );
							}
						}

						Type type		= obj.GetType();
						PropertyInfo	typePropertyInfo	= null;

						try
						{
							// GetProperty throws AmbiguousMatchException when several properties
							// share the name, such as overloaded indexers; the catch then resolves
							// the overload by its index types.
							typePropertyInfo	= type.GetProperty( prop );
						}
						catch ( AmbiguousMatchException )
						{
							// A candidate needs the same index count, and each index type must
							// equal the argument type exactly or accept a null argument; if
							// several qualify, the last one in GetProperties order is kept.
							PropertyInfo[]	typePropertyInfoArray	= type.GetProperties();
							Type[]			typeParam				= prms.ToTypeArray();
							int				paramCount				= typeParam!=null?typeParam.Length:0;
							foreach ( PropertyInfo pi in typePropertyInfoArray )
							{
								if ( pi.Name == prop )
								{
									ParameterInfo[]	typeParam2	= pi.GetIndexParameters();
									int				paramCount2	= typeParam2!=null?typeParam2.Length:0;
									if ( paramCount2 == paramCount )
									{
										bool	same	= true;
										for ( int i = 0; i < paramCount2; i++ )
										{
											if ( typeParam2[i].ParameterType != typeParam[i] && !prms[i].IsNullFor( typeParam2[i].ParameterType ) )
											{
												same	= false;
												break;
											}
										}
										if ( same == true )
										{
											typePropertyInfo	= pi;
										}
									}
								}
							}
						}

						if ( typePropertyInfo == null )
						{
							if ( Program.codePage == 932 )
							{
								SetReturnIntoQueue( Result.Fail, "指定されたプロパティが見つかりません" );
							}
							else
							{
								SetReturnIntoQueue( Result.Fail, "Specified property is not found." );
							}
							continue;
						}

						try
						{
							// The index arguments are passed in list order; for an ordinary
							// property the array is empty.
							object	retObj	= typePropertyInfo.GetValue( obj, prms.Count >= 0 ? prms.ToObjectArray() : null );
							CheckObjectType( retObj );
							m_writeQueue.Write( (int)Result.Success );
							// The reply is Success followed by a single typed value encoded by
							// PutObjectIntoQueue.
							PutObjectIntoQueue( retObj );

							WriteLog( "return=" + (retObj!=null?retObj.ToString():"null") + "(" + (retObj!=null?retObj.GetType().ToString():"null") + ")" );
						}
						catch ( Exception e )
						{
							SetReturnIntoQueue( Result.Fail, e.Message );
						}
					}
					else
					{
						if ( Program.codePage == 932 )
						{
							SetReturnIntoQueue( Result.Fail, "該当のオブジェクトが見つかりません" );
						}
						else
						{
							SetReturnIntoQueue( Result.Fail, "Object is not found." );
						}
					}
				}
				else if ( str == "#SETPROP" )
				{
					int		objId	= m_readQueue.ReadInt32();
					string	prop	= m_readQueue.ReadString();
					ParamArray	prms	= GetObjectsFromQueue();
					// The new value is read after the index arguments and comes as one tagged
					// item, in the same format used for arguments.
					object val		= GetObjectFromQueue().Object;

					// A bad enum in the value is reported before the object lookup, after all
					// operands have been read.
					if ( val != null && val.GetType() == typeof(EnumException) )
					{
						SetReturnIntoQueue( Result.Fail, ((EnumException)val).Message );
						continue;
					}

					object obj = m_objIdToObj[objId];
					if ( obj != null )
					{
						WriteLog("#SETPROP id=" + objId + " object=" + obj + " property=" + prop );
						WriteLog( "value=" + (val!=null?val:"null") + "(" + (val!=null?val.GetType().ToString():"null") + ")" );
						for ( int i = 0; i < prms.Count; i++ )
						{
							WriteLog( "index" + (i+1) + "=" + prms[i].ToString() );
							if ( prms[i].GetType() == typeof(EnumException) )
							{
								SetReturnIntoQueue( Result.Fail, ((EnumException)prms[i].Object).Message );
							}
						}

						Type type = obj.GetType();
						PropertyInfo	typePropertyInfo	= null;

						try
						{
							typePropertyInfo	= type.GetProperty( prop );
						}
						catch ( AmbiguousMatchException )
						{
							PropertyInfo[]	typePropertyInfoArray	= type.GetProperties();
							Type[]			typeParam				= prms.ToTypeArray();
							int				paramCount				= typeParam!=null?typeParam.Length:0;
							foreach ( PropertyInfo pi in typePropertyInfoArray )
							{
								if ( pi.Name == prop )
								{
									ParameterInfo[]	typeParam2	= pi.GetIndexParameters();
									int				paramCount2	= typeParam2!=null?typeParam2.Length:0;
									if ( paramCount2 == paramCount )
									{
										bool	same	= true;
										for ( int i = 0; i < paramCount2; i++ )
										{
											if ( typeParam2[i].ParameterType != typeParam[i] && !prms[i].IsNullFor( typeParam2[i].ParameterType ) )
											{
												same	= false;
												break;
											}
										}
										if ( same == true )
										{
											typePropertyInfo	= pi;
										}
									}
								}
							}
						}

						if ( typePropertyInfo == null )
						{
							if ( Program.codePage == 932 )
							{
								SetReturnIntoQueue( Result.Fail, "指定されたプロパティが見つかりません" );
							}
							else
							{
								SetReturnIntoQueue( Result.Fail, "Specified property is not found." );
							}
							continue;
						}

						try
						{
							// SetValue does the conversion check, so a value of the wrong type
							// lands in the catch and is returned as Fail.
							typePropertyInfo.SetValue( obj, val, prms.Count >= 0 ? prms.ToObjectArray() : null );
							SetReturnIntoQueue( Result.Success, "OK" );
						}
						catch ( Exception e )
						{
							SetReturnIntoQueue( Result.Fail, e.Message );
						}
					}
					else
					{
						if ( Program.codePage == 932 )
						{
							SetReturnIntoQueue( Result.Fail, "該当のオブジェクトが見つかりません" );
						}
						else
						{
							SetReturnIntoQueue( Result.Fail, "Object is not found." );
						}
					}
				}
				else if ( str == "#INVOKE" )
				{
					int		objId	= m_readQueue.ReadInt32();
					string	method	= m_readQueue.ReadString();
					ParamArray	prms	= GetObjectsFromQueue();

					object obj = m_objIdToObj[objId];
					if ( obj != null )
					{
						WriteLog("#INVOKE id=" + objId + " object=" + obj + " method=" + method );
						for ( int i = 0; i < prms.Count; i++ )
						{
							WriteLog( "arg" + (i+1) + "=" + prms[i].ToString() );
							if ( prms[i].ObjectType == typeof(EnumException) )
							{
								SetReturnIntoQueue( Result.Fail, ((EnumException)prms[i].Object).Message );
								break;
							}
						}
						if ( prms.Exists( p => p.ObjectType == typeof(EnumException) ) )
						{
							continue;
						}

						try
						{
							// Invoke writes the whole success reply itself; the catches below
							// write only failure replies.
							Invoke( obj, null, method, prms );
						}
						catch ( System.Reflection.TargetInvocationException e )
						{
							// Exceptions thrown inside the called method arrive wrapped in
							// TargetInvocationException; ApplicationException-derived ones are
							// passed back as user exceptions together with the exception object.
							System.ApplicationException appExp = e.InnerException as System.ApplicationException;
							if ( appExp != null )
							{
								SetUserException(appExp);
							}
							else
							{
								// Other exceptions from the called method are flattened to a Fail
								// reply carrying the inner message.
								SetReturnIntoQueue( Result.Fail, e.InnerException.Message );
							}
						}
						catch ( System.ApplicationException appExp )
						{
							// Reached when an ApplicationException is thrown outside the reflected
							// call, for example while encoding the result.
							SetUserException(appExp);
						}
						catch ( Exception e )
						{
							SetReturnIntoQueue( Result.Fail, e.Message );
						}
					}
					else
					{
						if ( Program.codePage == 932 )
						{
							SetReturnIntoQueue( Result.Fail, "該当のオブジェクトが見つかりません" );
						}
						else
						{
							SetReturnIntoQueue( Result.Fail, "Object is not found." );
						}
					}
				}
				else if ( str == "#INVOKES" )
				{
					// Static calls name the type and library instead of an object id; the operand
					// order is type, library, method and then arguments.
					string	typeName	= m_readQueue.ReadString();
					string	libName		= m_readQueue.ReadString();
					string	method		= m_readQueue.ReadString();
					ParamArray	prms	= GetObjectsFromQueue();

					WriteLog("#INVOKES name="+typeName+" lib="+libName+" method="+method );
					for ( int i = 0; i < prms.Count; i++ )
					{
						WriteLog( "arg" + (i+1) + "=" + prms[i].ToString() );
						if ( prms[i].ObjectType == typeof(EnumException) )
						{
							SetReturnIntoQueue( Result.Fail, ((EnumException)prms[i].Object).Message );
							break;
						}
					}
					if ( prms.Exists( p => p.ObjectType == typeof(EnumException) ) )
					{
						continue;
					}

					Type	type	= null;
					try
					{
						type	= GetType( typeName, libName );
					}
					catch ( Exception e )
					{
						SetReturnIntoQueue( Result.Fail, e.Message );
						if ( Program.codePage == 932 )
						{
							WriteLog("GetType エラー:" + e.Message);
						}
						else
						{
							WriteLog("GetType Error:" + e.Message);
						}
						continue;
					}

					try
					{
						// A null target and an explicit type make Invoke look up and call a static
						// method.
						Invoke( null, type, method, prms );
					}
					catch ( System.Reflection.TargetInvocationException e )
					{
						System.ApplicationException appExp = e.InnerException as System.ApplicationException;
						if ( appExp != null )
						{
							SetUserException(appExp);
						}
						else
						{
							SetReturnIntoQueue( Result.Fail, e.InnerException.Message );
						}
					}
					catch ( System.ApplicationException appExp )
					{
						SetUserException(appExp);
					}
					catch ( Exception e )
					{
						SetReturnIntoQueue( Result.Fail, e.Message );
						if ( Program.codePage == 932 )
						{
							WriteLog("Invoke エラー:" + e.Message);
						}
						else
						{
							WriteLog("Invoke Error:" + e.Message);
						}
					}
				}
				else if ( str == "#GETPROPS" )
				{
					string	typeName	= m_readQueue.ReadString();
					string	libName		= m_readQueue.ReadString();
					string	prop		= m_readQueue.ReadString();
					ParamArray	prms	= GetObjectsFromQueue();

					WriteLog("#GETPROPS name=" + typeName + " lib=" + libName + " property=" + prop );
					for ( int i = 0; i < prms.Count; i++ )
					{
						WriteLog( "index" + (i+1) + "=" + prms[i].ToString() );
						if ( prms[i].GetType() == typeof(EnumException) )
						{
							SetReturnIntoQueue( Result.Fail, ((EnumException)prms[i].Object).Message );
						}
					}

					Type	type	= null;
					try
					{
						// Type resolution failures are also logged, and then the command is
						// abandoned after the Fail reply.
						type	= GetType( typeName, libName );
					}
					catch ( Exception e )
					{
						SetReturnIntoQueue( Result.Fail, e.Message );
						if ( Program.codePage == 932 )
						{
							WriteLog("GetType エラー:" + e.Message);
						}
						else
						{
							WriteLog("GetType Error:" + e.Message);
						}
						continue;
					}

					PropertyInfo	typePropertyInfo	= null;

					try
					{
						typePropertyInfo	= type.GetProperty( prop );
					}
					catch ( AmbiguousMatchException )
					{
						PropertyInfo[]	typePropertyInfoArray	= type.GetProperties();
						Type[]			typeParam				= prms.ToTypeArray();
						int				paramCount				= typeParam!=null?typeParam.Length:0;
						foreach ( PropertyInfo pi in typePropertyInfoArray )
						{
							if ( pi.Name == prop )
							{
								ParameterInfo[]	typeParam2	= pi.GetIndexParameters();
								int				paramCount2	= typeParam2!=null?typeParam2.Length:0;
								if ( paramCount2 == paramCount )
								{
									bool	same	= true;
									for ( int i = 0; i < paramCount2; i++ )
									{
										if ( typeParam2[i].ParameterType != typeParam[i] && !prms[i].IsNullFor( typeParam2[i].ParameterType ) )
										{
											same	= false;
											break;
										}
									}
									if ( same == true )
									{
										typePropertyInfo	= pi;
									}
								}
							}
						}
					}

					if ( typePropertyInfo == null )
					{
						if ( Program.codePage == 932 )
						{
							SetReturnIntoQueue( Result.Fail, "指定されたプロパティが見つかりません" );
						}
						else
						{
							SetReturnIntoQueue( Result.Fail, "Specified property is not found." );
						}
						continue;
					}

					try
					{
						// A null target reads a static property; the rest mirrors #GETPROP.
						object	retObj	= typePropertyInfo.GetValue( null, prms.Count >= 0 ? prms.ToObjectArray() : null );
						CheckObjectType( retObj );
						m_writeQueue.Write( (int)Result.Success );
						PutObjectIntoQueue( retObj );

						WriteLog( "return=" + (retObj!=null?retObj.ToString():"null") + "(" + (retObj!=null?retObj.GetType().ToString():"null") + ")" );
					}
					catch ( Exception e )
					{
						SetReturnIntoQueue( Result.Fail, e.Message );
					}
				}
				else if ( str == "#SETPROPS" )
				{
					string	typeName	= m_readQueue.ReadString();
					string	libName		= m_readQueue.ReadString();
					string	prop		= m_readQueue.ReadString();
					ParamArray	prms	= GetObjectsFromQueue();
					// As in #SETPROP, the value follows the index arguments.
					object val			= GetObjectFromQueue().Object;

					if ( val != null && val.GetType() == typeof(EnumException) )
					{
						SetReturnIntoQueue( Result.Fail, ((EnumException)val).Message );
						continue;
					}

					WriteLog("#SETPROPS name=" + typeName + " lib=" + libName + " property=" + prop );
					WriteLog( "value=" + (val!=null?val:"null") + "(" + (val!=null?val.GetType().ToString():"null") + ")" );
					for ( int i = 0; i < prms.Count; i++ )
					{
						WriteLog( "index" + (i+1) + "=" + prms[i].ToString() );
						if ( prms[i].GetType() == typeof(EnumException) )
						{
							SetReturnIntoQueue( Result.Fail, ((EnumException)prms[i].Object).Message );
						}
					}

					Type	type	= null;
					try
					{
						type	= GetType( typeName, libName );
					}
					catch ( Exception e )
					{
						SetReturnIntoQueue( Result.Fail, e.Message );
						if ( Program.codePage == 932 )
						{
							WriteLog("GetType エラー:" + e.Message);
						}
						else
						{
							WriteLog("GetType Error:" + e.Message);
						}
						continue;
					}

					PropertyInfo	typePropertyInfo	= null;

					try
					{
						typePropertyInfo	= type.GetProperty( prop );
					}
					catch ( AmbiguousMatchException )
					{
						PropertyInfo[]	typePropertyInfoArray	= type.GetProperties();
						Type[]			typeParam				= prms.ToTypeArray();
						int				paramCount				= typeParam!=null?typeParam.Length:0;
						foreach ( PropertyInfo pi in typePropertyInfoArray )
						{
							if ( pi.Name == prop )
							{
								ParameterInfo[]	typeParam2	= pi.GetIndexParameters();
								int				paramCount2	= typeParam2!=null?typeParam2.Length:0;
								if ( paramCount2 == paramCount )
								{
									bool	same	= true;
									for ( int i = 0; i < paramCount2; i++ )
									{
										if ( typeParam2[i].ParameterType != typeParam[i] && !prms[i].IsNullFor( typeParam2[i].ParameterType ) )
										{
											same	= false;
											break;
										}
									}
									if ( same == true )
									{
										typePropertyInfo	= pi;
									}
								}
							}
						}
					}

					if ( typePropertyInfo == null )
					{
						if ( Program.codePage == 932 )
						{
							SetReturnIntoQueue( Result.Fail, "指定されたプロパティが見つかりません" );
						}
						else
						{
							SetReturnIntoQueue( Result.Fail, "Specified property is not found." );
						}
					}
					else
					{
						try
						{
							// A null target sets a static property; SetValue exceptions become a
							// Fail reply.
							typePropertyInfo.SetValue( null, val, prms.Count >= 0 ? prms.ToObjectArray() : null );
							SetReturnIntoQueue( Result.Success, "OK" );
						}
						catch ( Exception e )
						{
							SetReturnIntoQueue( Result.Fail, e.Message );
						}
					}
				}
				else
				{
					// An unrecognised command ends the loop without a reply, which also stops the
					// listener.
					break;
				}
			}
			WriteLog("End Listener");
		}
		// 型を取得する
		private Type GetType( string typeName, string libName )
		{
			// Both lookups pass true for throwOnError, so a missing type throws and callers turn
			// the message into a Fail reply instead of receiving null.
			Type	ret = null;

			if ( libName == "" )
			{
				// アセンブリ名がない場合は、mscorlibから型を探す
				ret				= Type.GetType( typeName, true );
			}
			else
			{
				// アセンブリ名がある場合は、アセンブリを読んで型を探す
				Assembly assembly		= LoadAssembly( libName );
				// The type name must be the full name within the loaded assembly, for example a
				// namespace-qualified class name.
				ret						= assembly.GetType( typeName, true );
			}

			return	ret;
		}
		// キューからパラメータオブジェクトを１つ取り出す
		private ParamObject GetObjectFromQueue()
		{
			// One int carries both the value type and the pass mode; the value itself follows in a
			// type-specific form.
			int		typeId	= m_readQueue.ReadInt32();
			// Masking keeps the low 16 bits, so 0x00010000 yields DOTNET_INT32.
			TypeId	type    = (TypeId)(typeId & 0x0000ffff);
			// The cast to uint before the shift keeps the result unsigned, so 0x00010000 yields 1
			// (DOTNET_BYREF).
			PassTypeId passType	= (PassTypeId)(((uint)typeId & 0xffff0000)>>16);

			switch ( passType )
			{
			case PassTypeId.DOTNET_BYVAL:
			case PassTypeId.DOTNET_BYREF:
				switch ( type )
				{
				case TypeId.DOTNET_INT32:
					// Small integer types travel as Int32 and are narrowed by casts without range
					// checks, so 70000 sent as INT16 arrives as 4464.
					return	new ParamObject( m_readQueue.ReadInt32(), passType );
				case TypeId.DOTNET_UINT32:
					// Unsigned 32-bit values come as the same bits, so -1 on the wire becomes
					// 4294967295, matching how PutObjectIntoQueue sends uint.
					return	new ParamObject( (uint)m_readQueue.ReadInt32(), passType );
				case TypeId.DOTNET_BOOL:
					// Any nonzero int counts as true.
					return	new ParamObject( m_readQueue.ReadInt32()!=0, passType );
				case TypeId.DOTNET_INT16:
					return	new ParamObject( (short)m_readQueue.ReadInt32(), passType );
				case TypeId.DOTNET_UINT16:
					return	new ParamObject( (ushort)m_readQueue.ReadInt32(), passType );
				case TypeId.DOTNET_BYTE:
					return	new ParamObject( (byte)m_readQueue.ReadInt32(), passType );
				case TypeId.DOTNET_SBYTE:
					return	new ParamObject( (sbyte)m_readQueue.ReadInt32(), passType );
				case TypeId.DOTNET_INT64:
					return	new ParamObject( m_readQueue.ReadInt64(), passType );
				case TypeId.DOTNET_UINT64:
					return	new ParamObject( (UInt64)m_readQueue.ReadInt64(), passType );
				case TypeId.DOTNET_SINGLE:
					// Single values travel as double and are narrowed here.
					return	new ParamObject( (float)m_readQueue.ReadDouble(), passType );
				case TypeId.DOTNET_DOUBLE:
					return	new ParamObject( m_readQueue.ReadDouble(), passType );
				case TypeId.DOTNET_CHAR:
					return	new ParamObject( (char)m_readQueue.ReadInt32(), passType );
				case TypeId.DOTNET_INTPTR:
					// Pointer-sized values are carried as 32-bit ints on the wire.
					return	new ParamObject( (IntPtr)m_readQueue.ReadInt32(), passType );
				case TypeId.DOTNET_UINTPTR:
					return	new ParamObject( (UIntPtr)(UInt64)m_readQueue.ReadInt32(), passType );
				case TypeId.DOTNET_STRING:
					return	new ParamObject( m_readQueue.ReadString(), passType );
				case TypeId.DOTNET_BYTEARY:
					return	new ParamObject(m_readQueue.ReadByteArray(), passType );
				case TypeId.DOTNET_VOID:
				case TypeId.DOTNET_NULL:
					// VOID and NULL both decode to a null argument, which binds only to
					// reference-type parameters passed by value.
					return	new ParamObject( null, passType );
				case TypeId.DOTNET_DATETIME:
					System.Globalization.CultureInfo culture = new System.Globalization.CultureInfo("en-US", true);
					// Dates must arrive exactly as "yyyy/MM/dd HH:mm:ss", for example "2001/02/03
					// 04:05:06", or ParseExact throws out of the decoder.
					return new ParamObject( DateTime.ParseExact( m_readQueue.ReadString(), "yyyy/MM/dd HH:mm:ss", culture), passType  );
				case TypeId.DOTNET_OBJECT:
					int objId = m_readQueue.ReadInt32();
					// Object arguments are ids from the table; id 0 or an unknown id yields null.
					return new ParamObject(m_objIdToObj[objId], passType );
				case TypeId.DOTNET_ENUM:
					{
						string	enumName	= m_readQueue.ReadString();
						string	eLibName	= m_readQueue.ReadString();
						WriteLog("Enum name="+enumName+" lib="+eLibName );

						// 列挙名．列挙子名
						int pos = enumName.LastIndexOf('.');
						// The text must be Type.Member: "System.DayOfWeek.Monday" splits at the
						// last dot into "System.DayOfWeek" and "Monday"; text with no dot becomes
						// a null argument.
						if ( pos == -1 )
						{
							return	new ParamObject( null, passType );
						}

						// 列挙型名と列挙子名
						string	typeName			= enumName.Substring(0,pos);
						// Everything after the last dot is the member name, so nested type paths
						// stay intact in the type part.
						string	eName				= enumName.Substring(pos+1);

						// 列挙型を取得する
						Type	enumType			= null;
						try
						{
							enumType			= GetType( typeName, eLibName );
						}
						catch ( Exception e )
						{
							// Failures are returned as an EnumException value instead of thrown,
							// so the caller can finish reading its operands before replying.
							return	new ParamObject( new EnumException( e.Message ), passType );
						}

						// 列挙型の列挙子を返す
						try
						{
							// Matching is case-sensitive, and Enum.Parse also accepts a numeric
							// string.
							return	new ParamObject( System.Enum.Parse( enumType, eName, false ), passType );
						}
						catch ( Exception e )
						{
							return	new ParamObject( new EnumException( e.Message ), passType );
						}
					}
				// Unknown type tags throw NotSupportedException; the Listen loop does not catch
				// this, so it ends the loop.
				default:
					if ( Program.codePage == 932 )
					{
						throw new System.NotSupportedException("パラメータが異常です");
					}
					else
					{
						throw new System.NotSupportedException("Data queue is broken.");
					}
				}
			// The same applies to pass modes other than by value and by reference.
			default:
				if ( Program.codePage == 932 )
				{
					throw new System.NotSupportedException("パラメータ受け渡し方法が異常です");
				}
				else
				{
					throw new System.NotSupportedException("Unavailable reference type");
				}
			}
		}
		private ParamArray	GetObjectsFromQueue()
		{
			// The argument count comes first, followed by that many tagged items; zero gives an
			// empty list.
			int		num		= m_readQueue.ReadInt32();
			ParamArray	prms	= new ParamArray();
			for ( int i = 0; i < num; i++ )
			{
				prms.Add( GetObjectFromQueue() );
			}
			return	prms;
		}

		// メソッド起動
		private void Invoke( object obj, Type type, string methodName, ParamArray parameters )
		{
			// An instance call passes the object and a null type; a static call passes a null
			// object and its type.
			if ( type == null )
			{
				type = obj.GetType();
			}

			// Exact signature lookup first; otherwise the first public method with the name whose
			// parameters fit, such as a null argument for a string parameter.
			MethodInfo method = type.GetMethod( methodName, parameters.ToTypeArray() ) ?? Array.Find( type.GetMethods(), m => m.Name == methodName && parameters.Fits( m.GetParameters() ) );
			if ( method == null )
			{
				if ( Program.codePage == 932 )
				{
					throw new System.NotImplementedException("指定されたメソッドが見つかりません");
				}
				else
				{
					throw new System.NotImplementedException("Specified method is not found.");
				}
			}
			object[] prm	= parameters.ToObjectArray();
			// method.Invoke stores by-reference outputs back into prm, which is why the
			// by-reference values below are read from prm and not from parameters.
			object ret		= method.Invoke( obj, prm );

			// A null result is indistinguishable from void here, so methods that return null also
			// get the Success2 reply.
			if ( ret != null )
			{
				WriteLog( "return=" + (ret!=null?ret:"null") + "(" + (ret!=null?ret.GetType().ToString():"null") + ")" );
				CheckObjectType( ret );
				m_writeQueue.Write( (int)Result.Success );
				PutObjectIntoQueue( ret );
			}
			else
			{
				// The peer receives Success2 and the text "void" in place of a typed value.
				m_writeQueue.Write( (int)Result.Success2 );
				m_writeQueue.Write( "void" );
			}

			// After the result, the reply carries the count of by-reference arguments and then an
			// index and an updated value for each one, in the same layout as #CREATE.
			int refNum	= 0;
			for ( int i = 0; i < parameters.Count; i++ )
			{
				if ( parameters[i].ObjectType.IsByRef )
				{
					refNum++;
				}
			}
			WriteLog("refNum="+refNum);
			m_writeQueue.Write(refNum);
			if ( refNum > 0 )
			{
				for ( int i = 0; i < parameters.Count; i++ )
				{
					// 参照渡しは戻りパラメータに乗せる
					if ( parameters[i].ObjectType.IsByRef )
					{
						WriteLog( "arg" + (i+1) + "=" + parameters[i].ToString());
						m_writeQueue.Write(i);
						// Each by-reference value is encoded like a return value, so an object
						// passed back gets a new id.
						PutObjectIntoQueue( prm[i] );
					}
				}
			}
		}
		/// <summary>
		/// Runs before Success is written for a return value; a NotSupportedException thrown here
		/// is caught by the caller and turned into a Fail reply.
		/// </summary>
		private void CheckObjectType( object obj )
		{
			if ( obj == null )
			{
				return;
			}
			Type	oType		= obj.GetType();

			// Primitives, dates, strings, byte arrays, enums, classes and value types all return
			// without error.
			if ( oType.IsPrimitive == true
				|| oType == typeof(UIntPtr)
				|| oType == typeof(System.DateTime)
				|| oType == typeof(string)
				|| oType == typeof(byte[]) // バイト配列
				|| oType.IsEnum == true // 列挙型
				|| oType.IsClass == true
				|| oType.IsValueType == true )
			{
				return;
			}

			if ( Program.codePage == 932 )
			{
				throw new System.NotSupportedException("この型(" + obj + ")はサポートされていません");
			}
			else
			{
				throw new System.NotSupportedException("This type(" + obj + ") is not supported.");
			}
		}
		/// <summary>
		/// Writes a type tag and then the value; the tags are the TypeId numbers that
		/// GetObjectFromQueue reads, but several types are folded into a wider tag.
		/// </summary>
		private void PutObjectIntoQueue( object obj )
		{
			// オブジェクトがnullの場合
			if ( obj == null )
			{
				// Null is sent as a bare tag with no value after it.
				m_writeQueue.Write( (int)TypeId.DOTNET_NULL );
				return;
			}

			Type	oType		= obj.GetType();
			if ( oType == typeof(bool) )
			{
				m_writeQueue.Write( (int)TypeId.DOTNET_INT32 );
				// Booleans go out as INT32 1 or 0, so the peer receives an integer rather than a
				// BOOL tag.
				m_writeQueue.Write( ((bool)obj)==true?1:0 );
			}
			else if ( oType == typeof(int) || oType == typeof(uint) || oType == typeof(short) || oType == typeof(ushort) || oType == typeof(byte) || oType == typeof(sbyte)|| oType == typeof(char) )
			{
				int	val	= 0;

				try
				{
					// uint keeps its bits, so 4294967295 goes out as -1, and char goes out as its
					// code, so 'A' goes out as 65; if conversion throws, 0 is sent.
					val	= oType == typeof(uint) ? unchecked( (int)(uint)obj ) : Convert.ToInt32( obj );
				}
				catch
				{
				}
				m_writeQueue.Write( (int)TypeId.DOTNET_INT32 );
				m_writeQueue.Write( val );
			}
			else if ( oType == typeof(Int64) || oType == typeof(UInt64) )
			{
				Int64 val = 0;

				try
				{
					// UInt64 keeps its bits the same way, so 18446744073709551615 goes out as -1.
					val = oType == typeof(UInt64) ? unchecked( (Int64)(UInt64)obj ) : Convert.ToInt64( obj );
				}
				catch
				{
				}

				m_writeQueue.Write( (int)TypeId.DOTNET_INT64 );
				m_writeQueue.Write( val );
			}
			else if ( oType == typeof(IntPtr) )
			{
				m_writeQueue.Write( (int)TypeId.DOTNET_INT32 );
				// IntPtr is sent as a 32-bit INT32 value through ToInt32.
				m_writeQueue.Write( ((IntPtr)obj).ToInt32() );
			}
			else if ( oType == typeof(System.UIntPtr) )
			{
				int val	= 0;

				try
				{
					// UIntPtr is reduced to 32 bits and reinterpreted as signed, so 4294967295
					// goes out as -1.
					val = unchecked( (int)((UIntPtr)obj).ToUInt32() );
				}
				catch
				{
				}

				m_writeQueue.Write( (int)TypeId.DOTNET_INT32 );
				m_writeQueue.Write( val );
			}
			else if ( oType == typeof(double) || oType == typeof(float) )
			{
				double val	= 0;

				try
				{
					// float is widened to double, so both go out under the DOUBLE tag.
					val	= Convert.ToDouble( obj );
				}
				catch
				{
				}

				m_writeQueue.Write( (int)TypeId.DOTNET_DOUBLE );
				m_writeQueue.Write( val );
			}
			else if ( oType == typeof(System.DateTime) )
			{
				m_writeQueue.Write( (int)TypeId.DOTNET_DATETIME );
				// Uses the same pattern string that GetObjectFromQueue parses.
				m_writeQueue.Write( ((System.DateTime)obj).ToString("yyyy/MM/dd HH:mm:ss") );
			}
			else if ( oType == typeof(string) )
			{
				m_writeQueue.Write( (int)TypeId.DOTNET_STRING );
				m_writeQueue.Write( obj as string );
			}
			else if ( oType == typeof(byte[]) ) // バイト配列
			{
				m_writeQueue.Write( (int)TypeId.DOTNET_BYTEARY );
				m_writeQueue.Write( (byte[])obj );
			}
			else if ( oType.IsEnum ) // 列挙型
			{
				m_writeQueue.Write( (int)TypeId.DOTNET_INT32 );
				// Enums go out as their integer value under the INT32 tag, so the peer receives a
				// number and not the member name.
				m_writeQueue.Write( (int)obj );
			}
			else if ( oType.IsClass || oType.IsValueType )
			{
				// Any other class or struct, including delegates and exceptions, is stored in the
				// table, and the peer receives the id and the full type name.
				int id = 0;

				if ( id == 0 )
				{
					// Every call takes a fresh id, so the same object returned twice gets two ids
					// that both refer to it.
					id = m_objId++;
					m_objIdToObj[id] = obj;
				}

				m_writeQueue.Write( (int)TypeId.DOTNET_OBJECT );
				m_writeQueue.Write( id );
				m_writeQueue.Write( obj.GetType().FullName );
			}
		}
		// アセンブリをロードしてアセンブリテーブルに登録する
		private Assembly LoadAssembly( string libName )
		{
			// Two forms are accepted: a .dll file path, or a display name with at least four
			// comma-separated parts.
			Assembly	retAssembly;
			// GetModuleNameは、アセンブリロード後、assembly.GetModules()[0].FullyQualifiedName で取得できる
			if ( Path.GetExtension(libName).ToLower() == ".dll" )
			{
				// The file name is compared with the cached module paths as an exact,
				// case-sensitive string.
				string fileName	= libName;

				//　パス区切りで始まっていない場合はライブラリフォルダと結合
				if ( Path.IsPathRooted(libName) == false )
				{
					// A relative name is resolved under the dll.net folder beside the executing
					// module, so "a.dll" becomes <moduleDir>\dll.net\a.dll.
					fileName	= Path.Combine( m_dllDir, libName );
				}
				// アセンブリテーブルになロードされているか検索
				foreach ( Assembly a in m_assemblies )
				{
					// A cache hit returns the already loaded assembly instead of calling LoadFrom
					// again.
					if ( a.GetModules()[0].FullyQualifiedName.Equals( fileName ) == true )
					{
						if ( Program.codePage == 932 )
						{
							WriteLog("アセンブリ'"+fileName+"'はすでにロードされています");
						}
						else
						{
							WriteLog("Assembly '"+fileName+"' has already loaded.");
						}
						return	a;
					}
				}
				// The loaded assembly is cached here so later commands with the same path reuse
				// it.
				retAssembly	= Assembly.LoadFrom( fileName );
				m_assemblies.Add( retAssembly );
				return	retAssembly;
			}
			else
			{
				// ,で分割する
				string[]	libParams = libName.Split(',');
				if ( libParams.Length < 4 )
				{
					if ( Program.codePage == 932 )
					{
						throw new System.ArgumentException("アセンブリ名が無効です");
					}
					else
					{
						throw new System.ArgumentException( "Assembly name is invalid." );
					}
				}
				for ( int i = 0; i < libParams.Length; i++ )
				{
					libParams[i] = libParams[i].Trim();
				}

				// アセンブリテーブルになロードされているか検索
				foreach ( Assembly a in m_assemblies )
				{
					// Cached assemblies are matched on name, version and culture (the first three
					// parts), ignoring case and the spaces around each part.
					string[]	libParams2	= a.FullName.Split(',');
					for ( int i = 0; i < libParams2.Length; i++ )
					{
						libParams2[i] = libParams2[i].Trim();
					}
					if ( libParams[0].Equals( libParams2[0], StringComparison.CurrentCultureIgnoreCase ) == true
						 && libParams[1].Equals( libParams2[1], StringComparison.CurrentCultureIgnoreCase ) == true
						 && libParams[2].Equals( libParams2[2], StringComparison.CurrentCultureIgnoreCase ) == true )
					{
						{
							if ( Program.codePage == 932 )
							{
								WriteLog("アセンブリ'" + libName + "'はすでにロードされています");
							}
							else
							{
								WriteLog("Assembly '" + libName + "' has already loaded.");
							}
						}
						return	a;
					}
				}
				// Assembly.Load receives the untrimmed display name; the loaded assembly is cached
				// for later lookups.
				retAssembly	= Assembly.Load( libName );
				m_assemblies.Add( retAssembly );
				return	retAssembly;
			}
		}

		/// <summary>
		/// 戻りパラメータを設定する
		/// </summary>
		/// <param name="code">結果コード</param>
		/// <param name="message">戻りメッセージ</param>
		void SetReturnIntoQueue( Result code, string message )
		{
			// Every plain reply is a result code followed by a message string.
			m_writeQueue.Write( (int)code );
			m_writeQueue.Write( message );
		}
		void SetUserException( ApplicationException e )
		{
			// 例外情報を設定する
			SetReturnIntoQueue( Result.Exception, e.Message );
			// After the Exception code and the message, the exception object itself is sent with
			// an object id, so the peer can read its properties with later commands.
			PutObjectIntoQueue( e );
			WriteLog("User Exception="+e+" Message="+e.Message);
		}

		// ログを書き込む
		void WriteLog( string text )
		{
			// Without logging.on the writer is null, so every log call does nothing.
			if ( m_sw != null )
			{
				m_sw.WriteLine( text );
			}
		}

		#region IDisposable メンバ

		public void Dispose()
		{
			// The class has no finalizer, so SuppressFinalize only skips finalization of this
			// instance; both Dispose paths close the log.
			Dispose( true );
			GC.SuppressFinalize( this );
		}
		protected virtual void Dispose( bool disposing )
		{
			// The queues and the objects in the table are not disposed here; only the log writer
			// is closed.
			if ( m_sw != null )
			{
				m_sw.Close();
			}
		}

		#endregion
	}
}
