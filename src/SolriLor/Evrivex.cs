/*
 * Talks to a smart-card token by building APDU commands byte by byte in ByteVector and sending
 * them through one ISmartCardReader. It covers recognising a token by its ATR, login and password
 * handling, reading device details, selecting and creating file-system objects, creating and
 * filling key files, and hashing and verifying signatures on the card. SendCommand strips the two
 * trailing status bytes and throws EvrivexException unless they are 0x90 0x00. Callers that treat
 * some other statuses as normal results use SendCommandWithoutErrorCheck and pop the status
 * themselves. Create, remove and write steps act after a select, and chunked hashing and two-part
 * verification span several commands, so the order of calls within a method matters.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;


namespace SolriLor
{
	/// <summary>
	/// Holds one reader connection for the life of the object and releases it in Dispose, including
	/// a reader handed in through the second constructor.
	/// </summary>
	class Evrivex : IDisposable
	{
		/// <summary>
		/// A card counts as this token when its ATR begins with any one of these byte sequences.
		/// The entries have different lengths, so each is compared over its own length only.
		/// </summary>
		private static readonly ByteVector[] evrivexATRPrefixes =
		{
			new ByteVector(new byte[] { 0x3B, 0x88, 0x01, 0x4B, 0x41, 0x5A, 0x54, 0x4F, 0x4B, 0x45, 0x4E, 0x82 }),
			new ByteVector(new byte[] { 0x3B, 0x98, 0x96, 0x00, 0x4B, 0x41, 0x5A, 0x54, 0x4F, 0x4B, 0x45, 0x4E }),
			new ByteVector(new byte[] { 0x3B, 0x88, 0x80, 0x01, 0x4B, 0x54, 0x53, 0x43, 0x77, 0x81, 0x83, 0x20, 0x53 })
		};

		/// <summary>
		/// Reader name given at construction; GetName returns it unchanged.
		/// </summary>
		protected string Name;
		/// <summary>
		/// Every command in the class goes through this one reader, so the card selection and any
		/// multi-command state are shared by all methods.
		/// </summary>
		protected ISmartCardReader SmartCardReader;
		/// <summary>
		/// Upper bound in bytes checked by Login and ChangePassword. Keeping it well under 255 lets
		/// the password length fit in the single length bytes those commands write.
		/// </summary>
		protected int MaxPasswordLength = 32;

		/// <summary>
		/// Compares only the leading bytes of the ATR. The size check comes first so an ATR shorter
		/// than a prefix is skipped without taking a sub-vector past its end. For example, a
		/// 10-byte ATR can never match the 12- and 13-byte prefixes.
		/// </summary>
		public static bool IsEvrivex(ISmartCardReader card)
		{
			var token_atr = card.CardATR;

			foreach (var prefix in evrivexATRPrefixes)
			{
				if (token_atr.Size() >= prefix.Size() && token_atr.SubVector(0, prefix.Size()).Equals(prefix))
					return true;
			}

			return false;
		}

		/// <summary>
		/// Returns the names of readers whose connected card passes IsEvrivex, in the order the
		/// subsystem listed them.
		/// </summary>
		public static async Task<List<string>> FilterEvrivexReadersNames(IPCSC smartCardSubsystem)
		{
			List<string> allReaders;
			try
			{
				allReaders = await smartCardSubsystem.ListSmartCardReaders();
			}
			catch (Exception e)
			{
				// The new exception carries the original only as text in its message, not as an
				// inner exception.
				throw new Exception("Failed to list smart card readers: " + e.ToString());
			}

			var evrivexReaders = new List<string>();

			// Each reader is connected to only for the ATR check and disposed straight away by the
			// using block, so a caller must connect again by name to use a returned reader.
			foreach (var currReaderName in allReaders)
			{
				try
				{
					// failed connection atempts indicate that this reader is not ready
					using (ISmartCardReader evrivexReader = smartCardSubsystem.ConnectToReader(currReaderName))
					{						
						if (IsEvrivex(evrivexReader))
							evrivexReaders.Add(currReaderName);					
					}
				}
				catch
				{
					// Any failure, whether connecting or reading the ATR, drops that reader
					// silently and moves on to the next one.
					continue;
				}
			}

			return evrivexReaders;
		}

		/// <summary>
		/// Opens the connection by name. Any failure from ConnectToReader is rethrown as a plain
		/// Exception whose message includes the original error text.
		/// </summary>
		public Evrivex(string evrivexName, IPCSC smartCardSubsystem)
		{
			Name = evrivexName;

			try
			{
				SmartCardReader = smartCardSubsystem.ConnectToReader(Name);
			}
			catch (Exception e)
			{
				throw new Exception("Failed to connect to device: " + e.ToString());
			}
		}


		/// <summary>
		/// Uses an already open reader. This object still takes ownership of it, because Dispose
		/// disposes it.
		/// </summary>
		public Evrivex(string evrivexName, ISmartCardReader card)
		{
			Name = evrivexName;

			SmartCardReader = card;
		}



		public bool IsEvrivex()
		{
			return IsEvrivex(SmartCardReader);
		}


		/// <summary>
		/// Returns true when the password is accepted and false for a 0x63xx status or for 0x69
		/// 0x83. Any other status throws. The command is header 00 20 00, the role as P2, then the
		/// length byte and the password bytes, so an 8-byte password gives a 13-byte command.
		/// </summary>
		public bool Login(Role userRole, ByteVector password)
		{
			// Rejects empty passwords and passwords longer than MaxPasswordLength before anything
			// is sent to the card.
			if (password.IsEmpty() || password.Size() > MaxPasswordLength)
				throw new Exception("Provided token password is of wrong length");

			ByteVector login_command = new ByteVector(5 + password.Size());
			login_command.PushBack(0x00);
			login_command.PushBack(0x20);
			login_command.PushBack(0x00);
			login_command.PushBack((byte)userRole);
			login_command.PushBack(password.Size());
			login_command.Append(password);

			var resp = SendCommandWithoutErrorCheck(login_command);

			// The status is the last two bytes of the response. sw2 is popped first because it is
			// the final byte.
			int sw2 = resp.PopBackUnsigned();
			int sw1 = resp.PopBackUnsigned();

			if (sw1 == 0x90 && sw2 == 0x00) return true;
			
			if (sw1 == 0x63) return false;

			if (sw1 == 0x69 && sw2 == 0x83) return false;

			throw new EvrivexException(sw1, sw2);
		}




		/// <summary>
		/// Sends the same header as Login but with no length byte and no data, and maps the status
		/// to a count. 0x90 0x00 gives 16. 0x63 0xCn gives n, so 0x63 0xC3 returns 3. Any other
		/// 0x63xx gives 0, and 0x69 0x83 gives -1. Everything else throws.
		/// </summary>
		public int CheckLoginAttemptsLeftCount(Role authRole)
		{
			ByteVector check_retries_command = new ByteVector(4);
			check_retries_command.PushBack(0x00);
			check_retries_command.PushBack(0x20);
			check_retries_command.PushBack(0x00);
			check_retries_command.PushBack((byte)authRole);

			var resp = SendCommandWithoutErrorCheck(check_retries_command);

			int sw2 = resp.PopBackUnsigned();
			int sw1 = resp.PopBackUnsigned();

			if (sw1 == 0x90 && sw2 == 0x00) return 16;
			if (sw1 == 0x63 && sw2 >= 0xC0 && sw2 <= 0xCF) return (sw2 - 0xC0);
			if (sw1 == 0x63) return 0;
			if (sw1 == 0x69 && sw2 == 0x83) return -1;
			throw new EvrivexException(sw1, sw2);
		}

		/// <summary>
		/// Sends a fixed five-byte command through SendCommand, so any status other than success
		/// throws.
		/// </summary>
		public void Logout()
		{
			ByteVector logout_command = new ByteVector(5);
			logout_command.PushBack(0x80);
			logout_command.PushBack(0x40);
			logout_command.PushBack(0x00);
			logout_command.PushBack(0x00);
			logout_command.PushBack(0x00);

			SendCommand(logout_command);
		}


		/// <summary>
		/// Sends the same no-data command as CheckLoginAttemptsLeftCount but only tells success
		/// apart from a 0x63xx status. Unlike that method, a 0x69 0x83 status throws here instead
		/// of returning a value.
		/// </summary>
		public bool CheckAuthStatus(Role authRole)
		{
			ByteVector challenge_command = new ByteVector(4);
			challenge_command.PushBack(0x00);
			challenge_command.PushBack(0x20);
			challenge_command.PushBack(0x00);
			challenge_command.PushBack((byte)authRole);

			var resp = SendCommandWithoutErrorCheck(challenge_command);

			int sw2 = resp.PopBackUnsigned();
			int sw1 = resp.PopBackUnsigned();

			if (sw1 == 0x90 && sw2 == 0x00) return true;

			if (sw1 == 0x63) return false;

			throw new EvrivexException(sw1, sw2);
		}

		/// <summary>
		/// Checks User before Administrator, so User is reported if both checks pass. Anonymous is
		/// reported only when neither passes. This takes up to two round trips, and any status
		/// other than success or 0x63xx throws.
		/// </summary>
		public Role GetAuthStatus()
		{
			if (CheckAuthStatus(Role.User)) return Role.User;

			if (CheckAuthStatus(Role.Administrator)) return Role.Administrator;


			return Role.Anonymous;
		}

		/// <summary>
		/// Four-byte command with no length byte or data; the P1 and P2 values are fixed and not
		/// tied to a role parameter.
		/// </summary>
		public void UnblockUserPin()
		{
			ByteVector unblock_user_pin_command = new ByteVector(4);
			unblock_user_pin_command.PushBack(0x00);
			unblock_user_pin_command.PushBack(0x2C);
			unblock_user_pin_command.PushBack(0x03); // p1
			unblock_user_pin_command.PushBack(0x02); // p2


			SendCommand(unblock_user_pin_command);
		}

		/// <summary>
		/// The length byte after the header is 6 plus the password length, counting the two
		/// tag/length groups that precede the password. For example, a 10-byte password gives a
		/// length byte of 16 and a 21-byte command. Only success returns; any other status throws.
		/// </summary>
		public void ChangePassword(Role userRole, ByteVector newPassword)
		{
			if (newPassword.IsEmpty() || newPassword.Size() > MaxPasswordLength)
				throw new Exception("Provided token password is of wrong length");

			// The constructor argument is only a starting size: the command is filled entirely by
			// the PushBack and Append calls that follow.
			ByteVector change_password_command = new ByteVector(11 + newPassword.Size());
			change_password_command.PushBack(0x00);
			change_password_command.PushBack(0x24);
			change_password_command.PushBack(0x01);
			change_password_command.PushBack((byte)userRole);			
			change_password_command.PushBack(6 + newPassword.Size());
			change_password_command.PushBack(0x80); // new pin tag
			change_password_command.PushBack(0x02); // new pin length
			change_password_command.PushBack(0x00);
			change_password_command.PushBack(newPassword.Size());
			change_password_command.PushBack(0xA5); // tag
			change_password_command.PushBack(newPassword.Size());
			change_password_command.Append(newPassword);

			SendCommand(change_password_command);
		}

		public string GetName()
		{
			return Name;
		}

		/// <summary>
		/// These properties keep their default values until the matching Read method is called. The
		/// Device byte properties are filled only by ReadDeviceInfo.
		/// </summary>
		public Byte DeviceType { get; private set; }
		public Byte DeviceHWVersion { get; private set; }
		public Byte DeviceMemoryVolume { get; private set; }
		public Byte DeviceProtocol { get; private set; }
		public Byte DeviceFWVersion { get; private set; }
		public Byte DeviceOrderNumber { get; private set; }
		public Byte DeviceFlags { get; private set; }
		public Byte DeviceFWMajor { get; private set; }
		public Byte DeviceFWMinor { get; private set; }
		public ByteVector DeviceSystemStatus { get; private set; }
		public ByteVector DeviceID { get; private set; }

		/// <summary>
		/// Asks for an 18-byte (0x12) block and decodes it from the end backwards. Three trailing
		/// bytes are dropped first. The remaining fields are then taken in reverse, so DeviceType
		/// comes from the earliest of the decoded bytes, and any bytes before it are ignored.
		/// </summary>
		public void ReadDeviceInfo()
		{
			ByteVector read_device_identification_command = new ByteVector(5);
			read_device_identification_command.PushBack(0x00);
			read_device_identification_command.PushBack(0xCA);
			read_device_identification_command.PushBack(0x01);
			read_device_identification_command.PushBack(0x89);
			read_device_identification_command.PushBack(0x12);

			ByteVector response = SendCommand(read_device_identification_command);

			// SendCommand has already removed the two status bytes, so these three pops discard
			// further bytes at the tail of the data.
			response.PopBack();
			response.PopBack(); // ignore status
			response.PopBack();
			DeviceFWMinor = response.PopBack();
			DeviceFWMajor = response.PopBack();
			DeviceFlags = response.PopBack();
			DeviceOrderNumber = response.PopBack();
			DeviceFWVersion = response.PopBack();
			DeviceProtocol = response.PopBack();
			// The raw byte is multiplied by 8 and cast back to a byte, which keeps only the low 8
			// bits. A raw 4 gives 32, while a raw 40 would give 320 and store 64.
			DeviceMemoryVolume = (Byte)(response.PopBack() * 8);
			DeviceHWVersion = response.PopBack();
			DeviceType = response.PopBack();
		}

		/// <summary>
		/// Stores the device's reply as it arrives, minus the status bytes, without decoding it.
		/// </summary>
		public void ReadDeviceSystemStatus()
		{
			ByteVector read_device_system_status_command = new ByteVector(5);
			read_device_system_status_command.PushBack(0x00);
			read_device_system_status_command.PushBack(0xCA);
			read_device_system_status_command.PushBack(0x01);
			read_device_system_status_command.PushBack(0x83);
			read_device_system_status_command.PushBack(0x04);

			DeviceSystemStatus = SendCommand(read_device_system_status_command);
		}

		/// <summary>
		/// Same command shape as ReadDeviceSystemStatus, with a different P2 and an expected length
		/// of 8. The reply is stored undecoded.
		/// </summary>
		public void ReadDeviceID()
		{
			ByteVector read_device_id_command = new ByteVector(5);
			read_device_id_command.PushBack(0x00);
			read_device_id_command.PushBack(0xCA);
			read_device_id_command.PushBack(0x01);
			read_device_id_command.PushBack(0x81);
			read_device_id_command.PushBack(0x08);

			DeviceID = SendCommand(read_device_id_command);
		}



		/// <summary>
		/// An empty name or the two bytes 3F 00 go to SelectRootFolder. Any other name is sent
		/// whole with P1 0x08 and a trailing expected-length byte of 0x00, and the device's
		/// description of the object is returned with the status removed.
		/// </summary>
		public ByteVector SelectFileSystemObject(ByteVector fsoName)
		{
			ByteVector rootFolder = new ByteVector(new byte[] { 0x3F, 0x00 });

			if (fsoName.Size() == 0 || rootFolder.Equals(fsoName))
				return SelectRootFolder();

			ByteVector select_command = new ByteVector(5 + fsoName.Size() + 1);
			select_command.PushBack(0x00);
			select_command.PushBack(0xA4);
			select_command.PushBack(0x08);
			select_command.PushBack(0x04);
			select_command.PushBack(fsoName.Size());
			select_command.Append(fsoName);
			select_command.PushBack(0x00);

			return SendCommand(select_command);
		}

		/// <summary>
		/// Builds the same select command as SelectFileSystemObject but returns null on status 0x6A
		/// 0x82 instead of throwing. The root case still goes through SelectRootFolder, which
		/// throws on any failure.
		/// </summary>
		public ByteVector SelectFileSystemObjectIfExists(ByteVector fsoName)
		{
			ByteVector rootFolder = new ByteVector(new byte[] { 0x3F, 0x00 });

			if (fsoName.Size() == 0 || rootFolder.Equals(fsoName))
				return SelectRootFolder();

			ByteVector select_command = new ByteVector(5 + fsoName.Size() + 1);
			select_command.PushBack(0x00);
			select_command.PushBack(0xA4);
			select_command.PushBack(0x08);
			select_command.PushBack(0x04);
			select_command.PushBack(fsoName.Size());
			select_command.Append(fsoName);
			select_command.PushBack(0x00);

			ByteVector response = SendCommandWithoutErrorCheck(select_command);

			int sw2 = response.PopBackUnsigned();
			int sw1 = response.PopBackUnsigned();

			if (sw1 == 0x90 && sw2 == 0x00)
				return response;
			if (sw1 == 0x6A && sw2 == 0x82)
				return null;

			throw new EvrivexException(sw1, sw2);
		}

		/// <summary>
		/// The delete command carries no name and acts on whatever is selected. The select must
		/// therefore come first, and if it throws, nothing is removed.
		/// </summary>
		public void RemoveFileSystemObject(ByteVector fsoName)
		{
			SelectFileSystemObject(fsoName);

			RemoveSelectedFileSystemObject();
		}

		/// <summary>
		/// Public and private variants of each key algorithm share one folder type, so they resolve
		/// to the same folder codes as GetDefaultAKEYPUKSFFolder (0x22) and
		/// GetDefaultAKEYPRKSFFolder (0x23). A type not listed in the switch throws before any
		/// command is sent.
		/// </summary>
		public ByteVector GetDefaultFolderByKSFType(KSFType ksfType)
		{
			byte folderType;

			switch (ksfType)
			{
				case KSFType.GOST28147:
					folderType = 0x24;
					break;
				case KSFType.CERT:
					folderType = 0x25;
					break;

				case KSFType.GOST34310_PRIV:
				case KSFType.RSA_PRIV:
				case KSFType.GOST3410y12_PRIV:
					folderType = 0x23;
					break;

				case KSFType.GOST34310_PUB:
				case KSFType.RSA_PUB:
				case KSFType.GOST3410y12_PUB:
					folderType = 0x22;
					break;
				default:
					throw new Exception("Unknown KSF type");
			}

			return GetDefaultFolder(folderType);
		}



		/// <summary>
		/// Each of these sends one GetDefaultFolder query with its own fixed code and returns the
		/// path bytes the device reports. GetCurrentFolder uses the same query with code 0x13.
		/// </summary>
		public ByteVector GetDefaultSEKSFFolder() { return GetDefaultFolder(0x21); }
		public ByteVector GetDefaultAKEYPUKSFFolder() { return GetDefaultFolder(0x22); }						
		public ByteVector GetDefaultAKEYPRKSFFolder() { return GetDefaultFolder(0x23); }						
		public ByteVector GetDefaultSKEYKSFFolder() { return GetDefaultFolder(0x24); }						
		public ByteVector GetDefaultCERKSFFolder() { return GetDefaultFolder(0x25); }			
		public ByteVector GetDefaultLCHVKSFFolder() { return GetDefaultFolder(0x26); }
		public ByteVector GetCurrentFolder() { return GetDefaultFolder(0x13); }

		/// <summary>
		/// Selects the parent path so the new folder is created inside it. It then selects the new
		/// folder by its full name to read back the device's own description, and builds the
		/// returned Folder from that reply rather than from the object passed in.
		/// </summary>
		public SolriLor.Folder CreateFolder(SolriLor.Folder folder)
		{
			SelectFileSystemObject(folder.GetPath());
			CreateFileSystemObject(folder.BuildTLV());
			var objBytes = SelectFileSystemObject(folder.GetFullName());

			try
			{
				return new Folder(objBytes, folder.GetPath(), this);
			}
			catch (Exception e)
			{
				throw new Exception("Failed to create Folder object from tlv provided by device", e);
			}
		}

		/// <summary>
		/// The parent path is the name without its last two bytes, so a six-byte name gives its
		/// first four bytes. A name of two bytes or fewer keeps the freshly constructed path
		/// vector.
		/// </summary>
		public SolriLor.Folder SelectFolder(ByteVector folderName)
		{
			var response = SelectFileSystemObject(folderName);
			var path = new ByteVector(folderName.Size());
			if (folderName.Size() > 2)
			{
				path = folderName.SubVector(0, folderName.Size() - 2);
			}

			try
			{
				return new Folder(response, path, this);
			}
			catch (Exception e)
			{
				throw new Exception("Failed to create Folder object from tlv provided by device.", e);
			}
		}

		/// <summary>
		/// Follows the same select-parent, create, then reselect sequence as CreateFolder. The
		/// returned File is built from the device's reply to the final select.
		/// </summary>
		public SolriLor.File CreateFile(SolriLor.File file)
		{
			SelectFileSystemObject(file.GetPath());
			CreateFileSystemObject(file.BuildTLV());
			var objBytes = SelectFileSystemObject(file.GetFullName());

			try
			{
				return new File(objBytes, file.GetPath(), this);
			}
			catch (Exception e)
			{
				throw new Exception("Failed to create File object from tlv provided by device.", e);
			}
		}

		/// <summary>
		/// Derives the parent path exactly as SelectFolder does, by dropping the last two bytes of
		/// the name.
		/// </summary>
		public SolriLor.File SelectFile(ByteVector fileName)
		{
			var response = SelectFileSystemObject(fileName);
			var path = new ByteVector(fileName.Size());
			if (fileName.Size() > 2)
			{
				path = fileName.SubVector(0, fileName.Size() - 2);
			}

			try
			{
				return new File(response, path, this);
			}
			catch (Exception e)
			{
				throw new Exception("Failed to create File object from tlv provided by device.", e);
			}
		}

		/// <summary>
		/// Returns null only when SelectFileSystemObjectIfExists reports the object missing. Other
		/// device errors still throw, as does a failure to build the File.
		/// </summary>
		public SolriLor.File SelectFileIfExists(ByteVector fileName)
		{
			var response = SelectFileSystemObjectIfExists(fileName);
			if (response == null)
				return null;
			var path = new ByteVector(fileName.Size());
			if (fileName.Size() > 2)
			{
				path = fileName.SubVector(0, fileName.Size() - 2);
			}

			try
			{
				return new File(response, path, this);
			}
			catch (Exception e)
			{
				throw new Exception("Failed to create File object from tlv provided by device.", e);
			}
		}


		/// <summary>
		/// Creates the public and private key files first, then sends the generate command with the
		/// key ID as P2. If generation fails, the two created files stay on the device, because
		/// nothing here removes them.
		/// </summary>
		public void GenerateRSAKeyPair(byte ksfID, KeySize keySize, KSFFlag flag, KSFOption option, Role owner)
		{
			CreateRSAKeyPairFiles(ksfID, keySize, flag, option, owner);

			ByteVector generate_rsa_keypair_command = new ByteVector(4);
			generate_rsa_keypair_command.PushBack(0x00);
			generate_rsa_keypair_command.PushBack(0x46);
			generate_rsa_keypair_command.PushBack(0x00);
			generate_rsa_keypair_command.PushBack(ksfID);

			SendCommand(generate_rsa_keypair_command);
		}

		/// <summary>
		/// Creates the two key files, then selects and writes the public one before the private
		/// one. A failure after the first write leaves the public key data already stored.
		/// </summary>
		public void ImportRSAKeyPair(byte ksfID, KeySize keySize, KSFFlag flag, KSFOption option, ByteVector rawPublicKey, ByteVector rawPrivateKey, Role owner)
		{
			CreateRSAKeyPairFiles(ksfID, keySize, flag, option, owner);

			var pubKSF = SelectKSF(KSFType.RSA_PUB, ksfID);
			pubKSF.WriteKSFData(rawPublicKey);

			var privKSF = SelectKSF(KSFType.RSA_PRIV, ksfID);
			privKSF.WriteKSFData(rawPrivateKey);
		}


		/// <summary>
		/// Same create-then-generate sequence and command bytes as GenerateRSAKeyPair, with the key
		/// ID as P2; only the key files created differ.
		/// </summary>
		public void GenerateGOST34310KeyPair(byte ksfID, KSFFlag flag, KSFOption option, Role owner)
		{
			CreateGOST34310KeyPair(ksfID, flag, option, owner);

			ByteVector generate_gost34310_keypair_command = new ByteVector(4);
			generate_gost34310_keypair_command.PushBack(0x00);
			generate_gost34310_keypair_command.PushBack(0x46);
			generate_gost34310_keypair_command.PushBack(0x00);
			generate_gost34310_keypair_command.PushBack(ksfID);

			SendCommand(generate_gost34310_keypair_command);
		}

		/// <summary>
		/// Creates both key files, then writes the public key before the private one, each after
		/// its own SelectKSF.
		/// </summary>
		public void ImportGOST34310KeyPair(byte ksfID, KSFFlag flag, KSFOption option, ByteVector rawPublicKey, ByteVector rawPrivateKey, Role owner)
		{
			CreateGOST34310KeyPair(ksfID, flag, option, owner);

			var pubKSF = SelectKSF(KSFType.GOST34310_PUB, ksfID);
			pubKSF.WriteKSFData(rawPublicKey);

			var privKSF = SelectKSF(KSFType.GOST34310_PRIV, ksfID);
			privKSF.WriteKSFData(rawPrivateKey);
		}


		/// <summary>
		/// Same create-then-generate sequence and command bytes as the other key-pair generators,
		/// with the key ID as P2.
		/// </summary>
		public void GenerateGOST3410y12KeyPair(byte ksfID, KSFFlag flag, KSFOption option, Role owner)
		{
			CreateGOST3410y12KeyPair(ksfID, flag, option, owner);

			ByteVector generate_gost3410y12_keypair_command = new ByteVector(4);
			generate_gost3410y12_keypair_command.PushBack(0x00);
			generate_gost3410y12_keypair_command.PushBack(0x46);
			generate_gost3410y12_keypair_command.PushBack(0x00);
			generate_gost3410y12_keypair_command.PushBack(ksfID);

			SendCommand(generate_gost3410y12_keypair_command);
		}

		public void ImportGOST3410y12KeyPair(byte ksfID, KSFFlag flag, KSFOption option, ByteVector rawPublicKey, ByteVector rawPrivateKey, Role owner)
		{
			CreateGOST3410y12KeyPair(ksfID, flag, option, owner);

			var pubKSF = SelectKSF(KSFType.GOST3410y12_PUB, ksfID);
			pubKSF.WriteKSFData(rawPublicKey);

			var privKSF = SelectKSF(KSFType.GOST3410y12_PRIV, ksfID);
			privKSF.WriteKSFData(rawPrivateKey);
		}

		/// <summary>
		/// ksfID is used only to create the key file; the generation command bytes that follow are
		/// fixed and do not include it.
		/// </summary>
		public void GenerateGOST28147Key(byte ksfID, KSFOption option, Role owner)
		{
			CreateGOST28147Key(ksfID, option, owner);

			ByteVector generate_gost28147_key_command = new ByteVector(4);
			generate_gost28147_key_command.PushBack(0x00);
			generate_gost28147_key_command.PushBack(0xDA);
			generate_gost28147_key_command.PushBack(0x01);
			generate_gost28147_key_command.PushBack(0x65);

			SendCommand(generate_gost28147_key_command);
		}

		/// <summary>
		/// Creates the key file and then writes the raw key into it through the selected KSF.
		/// </summary>
		public void ImportGOST28147Key(byte ksfID, KSFOption option, ByteVector rawKey, Role owner)
		{
			CreateGOST28147Key(ksfID, option, owner);

			var keyKSF = SelectKSF(KSFType.GOST28147, ksfID);
			keyKSF.WriteKSFData(rawKey);
		}


		/// <summary>
		/// Creates the certificate file under the certificate folder reported by the device,
		/// without selecting that folder first. The folder path is passed into KSF_CERT instead.
		/// </summary>
		public void CreateCertificateFile(byte ksfID, long certSize, Role owner)
		{
			var path = GetDefaultFolderByKSFType(KSFType.CERT);
			KSF_CERT cert = new KSF_CERT(ksfID, certSize, owner, path);
			CreateFileSystemObject(cert.BuildTLV());
		}



		/// <summary>
		/// The file path is the parent folder bytes followed by 00 and the key ID. For example, key
		/// ID 5 appends 00 05. The returned KSF is built from the select reply and keeps the parent
		/// folder as its path.
		/// </summary>
		public KSF SelectKSF(KSFType ksfType, byte ksfID)
		{
			ByteVector parent = GetDefaultFolderByKSFType(ksfType);

			var path = new ByteVector(parent.Size() + 2);
			path.Append(parent);
			path.PushBack(0x00);
			path.PushBack(ksfID);

			var objBytes = SelectFileSystemObject(path);

			try
			{
				return new KSF(objBytes, parent, this);
			}
			catch (Exception e)
			{
				throw new Exception("Failed to create KSF object from tlv provided by device.", e);
			}
		}


		/// <summary>
		/// blobSize is sent as the expected-length byte, and the returned bytes are the device's
		/// reply with the status removed.
		/// </summary>
		public ByteVector GenerateRandomBlob(Byte blobSize)
		{
			ByteVector generate_random_blob_command = new ByteVector(5);
			generate_random_blob_command.PushBack(0x00);
			generate_random_blob_command.PushBack(0x84);
			generate_random_blob_command.PushBack(0x00);
			generate_random_blob_command.PushBack(0x00);
			generate_random_blob_command.PushBack(blobSize);

			return SendCommand(generate_random_blob_command);
		}




		public ByteVector HashDataGOST34311(ByteVector dataToHash, GOST34311Param hashParam)
		{
			// The nine bytes after the 0x09 length byte are three tag/length/value groups. The
			// last value carries hashParam, and the middle value is fixed at 0x00 here, where the
			// 3411-12 variant sends the hash size.
			ByteVector set_hash_params_command = new ByteVector(11);
			set_hash_params_command.PushBack(0x00); // cla
			set_hash_params_command.PushBack(0x22); // ins
			set_hash_params_command.PushBack(0x41); // p1
			set_hash_params_command.PushBack(0xAA); // p2
			set_hash_params_command.PushBack(0x09); // TLV-encapsulated DER of strucure. here and below are its components
			set_hash_params_command.PushBack(0x95);
			set_hash_params_command.PushBack(0x01);
			set_hash_params_command.PushBack(0x40);
			set_hash_params_command.PushBack(0x80);
			set_hash_params_command.PushBack(0x01);
			set_hash_params_command.PushBack(0x00);
			set_hash_params_command.PushBack(0x8B);
			set_hash_params_command.PushBack(0x01);
			set_hash_params_command.PushBack((byte)hashParam);

			SendCommand(set_hash_params_command);

			int i = 0;
			int numMessageBytes = dataToHash.Size();
			// cal hash-update for every 255 bytes, at most.
			while (numMessageBytes - i > 255)
			{
				ByteVector dataBlock = dataToHash.SubVector(i, i + 255);
				HashDataBlockGOST34311(dataBlock);
				i += 255;
			}
			// cal hash-final for remaining bytes                                   
			ByteVector remainingDataBlock = dataToHash.SubVector(i, numMessageBytes);
			return HashLastDataBlockGOST34311(remainingDataBlock);
		}


		/// <summary>
		/// Same setup, chunking and final-block sequence as HashDataGOST34311, except that hashSize
		/// goes into the setup command and decides the expected length of the final reply.
		/// </summary>
		public ByteVector HashDataGOST3411y12(ByteVector dataToHash, GOST3411y12Size hashSize, GOST3411y12Param hashParam)
		{
			ByteVector set_hash_params_command = new ByteVector(11);
			set_hash_params_command.PushBack(0x00); // cla
			set_hash_params_command.PushBack(0x22); // ins
			set_hash_params_command.PushBack(0x41); // p1
			set_hash_params_command.PushBack(0xAA); // p2
			set_hash_params_command.PushBack(0x09); // TLV-encapsulated DER of strucure. here and below are its components
			set_hash_params_command.PushBack(0x95);
			set_hash_params_command.PushBack(0x01);
			set_hash_params_command.PushBack(0x40);
			set_hash_params_command.PushBack(0x80);
			set_hash_params_command.PushBack(0x01);
			set_hash_params_command.PushBack((byte)hashSize);
			set_hash_params_command.PushBack(0x8B);
			set_hash_params_command.PushBack(0x01);
			set_hash_params_command.PushBack((byte)hashParam);

			SendCommand(set_hash_params_command);

			int i = 0;
			int numMessageBytes = dataToHash.Size();
			// cal hash-update for every 255 bytes, at most.
			while (numMessageBytes - i > 255)
			{
				ByteVector dataBlock = dataToHash.SubVector(i, i + 255);
				HashDataBlockGOST3411y12(dataBlock);
				i += 255;
			}
			// cal hash-final for remaining bytes                                   
			ByteVector remainingDataBlock = dataToHash.SubVector(i, numMessageBytes);
			return HashLastDataBlockGOST3411y12(hashSize, remainingDataBlock);
		}


		/// <summary>
		/// Sends one command whose body holds the hash (tag 0x9A), the signature (0x9E), the public
		/// key (0x9C) and the key option (0x80). Each part carries a one-byte length, and so does
		/// the whole body. For a 32-byte hash, 64-byte signature and 64-byte key the body is 169
		/// bytes. The method returns false only for status 0x69 0x96 and throws on anything else
		/// but success.
		/// </summary>
		public bool VerifyHashGOST34310(ByteVector originalHash, ByteVector publicKey, KSFOption keyOption, ByteVector signature)
		{
			ByteVector verify_signature_command_body = new ByteVector(2 + originalHash.Size() + 2 + signature.Size() + 2 + publicKey.Size() + 3);
			verify_signature_command_body.PushBack(0x9A);
			verify_signature_command_body.PushBack(originalHash.Size());
			verify_signature_command_body.Append(originalHash);
			verify_signature_command_body.PushBack(0x9E);
			verify_signature_command_body.PushBack(signature.Size());
			verify_signature_command_body.Append(signature);
			verify_signature_command_body.PushBack(0x9C);
			verify_signature_command_body.PushBack(publicKey.Size());
			verify_signature_command_body.Append(publicKey);
			verify_signature_command_body.PushBack(0x80);
			verify_signature_command_body.PushBack((byte)0x01);
			verify_signature_command_body.PushBack((byte)keyOption);

			ByteVector verify_signature_command = new ByteVector(5 + verify_signature_command_body.Size());
			verify_signature_command.PushBack(0x00);
			verify_signature_command.PushBack(0x2A);
			verify_signature_command.PushBack(0x00);
			verify_signature_command.PushBack(0xA8);
			verify_signature_command.PushBack(verify_signature_command_body.Size());
			verify_signature_command.Append(verify_signature_command_body);

			var response = SendCommandWithoutErrorCheck(verify_signature_command);

			int sw2 = response.PopBackUnsigned();
			int sw1 = response.PopBackUnsigned();

			if (sw1 == 0x90 && sw2 == 0x00)
				return true;

			if (sw1 == 0x69 && sw2 == 0x96)
				return false;

			throw new EvrivexException(sw1, sw2);
		}


		/// <summary>
		/// Hashes on the card first, then verifies that hash. Both steps go through the same
		/// reader, so the hash setup and its chunks finish before the verify command is sent.
		/// </summary>
		public bool HashDataGOST34311AndVerifyGOST34310(ByteVector originalData, GOST34311Param hashParam, ByteVector publicKey, KSFOption keyOption, ByteVector signature)
		{
			ByteVector hash_gost34311 = HashDataGOST34311(originalData, hashParam);

			return VerifyHashGOST34310(hash_gost34311, publicKey, keyOption, signature);
		}



		/// <summary>
		/// Splits verification into two commands. The first, with CLA 0x10, carries the hash and
		/// signature and must succeed. The second, with CLA 0x00, carries the public key and option
		/// and decides the result. With a 64-byte hash, 128-byte signature and 128-byte key, a
		/// single body would be 329 bytes, more than a one-byte length can express.
		/// </summary>
		public bool VerifyHashGOST3410y12(ByteVector originalHash, ByteVector publicKey, KSFOption keyOption, ByteVector signature)
		{
			ByteVector verify_signature_command_body = new ByteVector(2 + originalHash.Size() + 2 + signature.Size());
			verify_signature_command_body.PushBack(0x9A);
			verify_signature_command_body.PushBack(originalHash.Size());
			verify_signature_command_body.Append(originalHash);
			verify_signature_command_body.PushBack(0x9E);
			verify_signature_command_body.PushBack(signature.Size());
			verify_signature_command_body.Append(signature);

			ByteVector verify_signature_command = new ByteVector(5 + verify_signature_command_body.Size());
			verify_signature_command.PushBack(0x10);
			verify_signature_command.PushBack(0x2A);
			verify_signature_command.PushBack(0x00);
			verify_signature_command.PushBack(0xA8);
			verify_signature_command.PushBack(verify_signature_command_body.Size());
			verify_signature_command.Append(verify_signature_command_body);

			var response = SendCommandWithoutErrorCheck(verify_signature_command);

			int sw2 = response.PopBackUnsigned();
			int sw1 = response.PopBackUnsigned();

			// The first part's status is not a verdict, so anything but success throws here.
			if (sw1 != 0x90 || sw2 != 0x00)
				throw new EvrivexException(sw1, sw2);

			verify_signature_command_body = new ByteVector(2 + publicKey.Size() + 3);
			verify_signature_command_body.PushBack(0x9C);
			verify_signature_command_body.PushBack(publicKey.Size());
			verify_signature_command_body.Append(publicKey);
			verify_signature_command_body.PushBack(0x80);
			verify_signature_command_body.PushBack((byte)0x01);
			verify_signature_command_body.PushBack((byte)keyOption);

			verify_signature_command = new ByteVector(5 + verify_signature_command_body.Size());
			verify_signature_command.PushBack(0x00);
			verify_signature_command.PushBack(0x2A);
			verify_signature_command.PushBack(0x00);
			verify_signature_command.PushBack(0xA8);
			verify_signature_command.PushBack(verify_signature_command_body.Size());
			verify_signature_command.Append(verify_signature_command_body);

			var response2 = SendCommandWithoutErrorCheck(verify_signature_command);

			sw2 = response2.PopBackUnsigned();
			sw1 = response2.PopBackUnsigned();

			// Only the second command's status decides the outcome: 0x69 0x96 means the signature
			// does not match.
			if (sw1 == 0x90 && sw2 == 0x00)
				return true;

			if (sw1 == 0x69 && sw2 == 0x96)
				return false;

			throw new EvrivexException(sw1, sw2);
		}

		/// <summary>
		/// Always hashes with the 512 size. The hash passed on for verification is therefore 64
		/// bytes, whatever size the signer may have used.
		/// </summary>
		public bool HashDataGOST3411y12AndVerifyGOST3410y12(ByteVector originalData, GOST3411y12Param hashParam, ByteVector publicKey, KSFOption keyOption, ByteVector signature)
		{
			ByteVector hash_gost3411y12 = HashDataGOST3411y12(originalData, GOST3411y12Size.GOST3411y12Size_512, hashParam);

			return VerifyHashGOST3410y12(hash_gost3411y12, publicKey, keyOption, signature);
		}




		/// <summary>
		/// Takes the last two bytes of the reply as the status word and returns the rest of the
		/// same response. On success, callers therefore receive data only.
		/// </summary>
		public ByteVector SendCommand(ByteVector apduCommand)
		{
			ByteVector response;

			try
			{
				// Exceptions from the reader are wrapped here, while non-9000 status words become
				// EvrivexException below, so callers can tell transport failures from card
				// refusals.
				response = SmartCardReader.TransmitAPDU(apduCommand);
			}
			catch (Exception e)
			{
				throw new Exception("Failed to send command to device.", e);
			}

			int sw2 = response.PopBackUnsigned();
			int sw1 = response.PopBackUnsigned();

			if (sw1 != 0x90 || sw2 != 0x00) // 0x9000 is "no error" code
				throw new EvrivexException(sw1, sw2);

			return response;
		}

		/// <summary>
		/// Returns the full reply with the two status bytes still at its end, so every caller must
		/// pop sw2 and then sw1 before using any data.
		/// </summary>
		public ByteVector SendCommandWithoutErrorCheck(ByteVector apduCommand)
		{
			try
			{
				return SmartCardReader.TransmitAPDU(apduCommand);
			}
			catch (Exception e)
			{
				throw new Exception("Failed to send command to device.", e);
			}
		}



		/// <summary>
		/// The int overload casts to byte, so only the low 8 bits of dirType are sent.
		/// </summary>
		protected ByteVector GetDefaultFolder(int dirType)
		{
			return GetDefaultFolder((byte)dirType);
		}
		/// <summary>
		/// Asks the device for a folder path with P2 set to dirType and an expected length of 0x00,
		/// and returns the reply bytes. Every default-folder lookup in the class ends here.
		/// </summary>
		protected ByteVector GetDefaultFolder(byte dirType)
		{
			ByteVector get_default_folder_command = new ByteVector(5);
			get_default_folder_command.PushBack(0x00);
			get_default_folder_command.PushBack(0xCA);
			get_default_folder_command.PushBack(0x01);
			get_default_folder_command.PushBack(dirType);
			get_default_folder_command.PushBack(0x00);

			return SendCommand(get_default_folder_command);
		}



		/// <summary>
		/// The TLV goes in as the data, followed by an expected-length byte of 0x00, and any reply
		/// data is discarded. The TLV must fit the one-byte length. The object is created relative
		/// to the current selection or to the path inside the TLV, depending on the caller.
		/// </summary>
		protected void CreateFileSystemObject(ByteVector tlv)
		{
			ByteVector create_fso_command = new ByteVector(5 + tlv.Size() + 1);
			create_fso_command.PushBack(0x00);
			create_fso_command.PushBack(0xE0);
			create_fso_command.PushBack(0x00);
			create_fso_command.PushBack(0x00);
			create_fso_command.PushBack(tlv.Size());
			create_fso_command.Append(tlv);
			create_fso_command.PushBack(0x00);

			SendCommand(create_fso_command);
		}

		/// <summary>
		/// Selects 3F 00 with P1 0x00, while other selections use P1 0x08 with a full path.
		/// </summary>
		protected ByteVector SelectRootFolder()
		{
			ByteVector select_folder_command = new ByteVector(8);
			select_folder_command.PushBack(0x00);
			select_folder_command.PushBack(0xA4);
			select_folder_command.PushBack(0x00);
			select_folder_command.PushBack(0x04);
			select_folder_command.PushBack(0x02);
			select_folder_command.PushBack(0x3F);
			select_folder_command.PushBack(0x00);
			select_folder_command.PushBack(0x00);

			return SendCommand(select_folder_command);
		}

		/// <summary>
		/// Creates the public file before the private one, looking up each folder with its own
		/// device query. If the private creation fails, the public file remains.
		/// </summary>
		protected void CreateRSAKeyPairFiles(byte ksfID, KeySize keySize, KSFFlag flag, KSFOption option, Role owner)
		{
			var path = GetDefaultFolderByKSFType(KSFType.RSA_PUB);
			KSF_RSA_PUB pub_ksf = new KSF_RSA_PUB(ksfID, keySize, option, flag, owner, path);
			CreateFileSystemObject(pub_ksf.BuildTLV());

			var path_priv = GetDefaultFolderByKSFType(KSFType.RSA_PRIV);
			KSF_RSA_PRIV priv_ksf = new KSF_RSA_PRIV(ksfID, keySize, option, flag, owner, path_priv);
			CreateFileSystemObject(priv_ksf.BuildTLV());
		}

		/// <summary>
		/// Same two-step creation order as CreateRSAKeyPairFiles, for the GOST 34310 public and
		/// private files.
		/// </summary>
		protected void CreateGOST34310KeyPair(byte ksfID, KSFFlag flag, KSFOption option, Role owner)
		{
			var path = GetDefaultFolderByKSFType(KSFType.GOST34310_PUB);
			KSF_GOST34310_PUB pub_ksf = new KSF_GOST34310_PUB(ksfID, flag, option, owner, path);
			CreateFileSystemObject(pub_ksf.BuildTLV());

			var path_priv = GetDefaultFolderByKSFType(KSFType.GOST34310_PRIV);
			KSF_GOST34310_PRIV priv_ksf = new KSF_GOST34310_PRIV(ksfID, flag, option, owner, path_priv);
			CreateFileSystemObject(priv_ksf.BuildTLV());
		}

		/// <summary>
		/// Same two-step creation order, for the GOST 3410-12 public and private files.
		/// </summary>
		protected void CreateGOST3410y12KeyPair(byte ksfID, KSFFlag flag, KSFOption option, Role owner)
		{
			var path = GetDefaultFolderByKSFType(KSFType.GOST3410y12_PUB);
			KSF_GOST3410y12_PUB pub_ksf = new KSF_GOST3410y12_PUB(ksfID, flag, option, owner, path);
			CreateFileSystemObject(pub_ksf.BuildTLV());

			var path_priv = GetDefaultFolderByKSFType(KSFType.GOST3410y12_PRIV);
			KSF_GOST3410y12_PRIV priv_ksf = new KSF_GOST3410y12_PRIV(ksfID, flag, option, owner, path_priv);
			CreateFileSystemObject(priv_ksf.BuildTLV());
		}

		/// <summary>
		/// Creates the single symmetric key file in the folder the device reports for GOST28147.
		/// </summary>
		protected void CreateGOST28147Key(byte ksfID, KSFOption option, Role owner)
		{
			var path = GetDefaultFolderByKSFType(KSFType.GOST28147);
			KSF_GOST28147 key_ksf = new KSF_GOST28147(ksfID, option, owner, path);
			CreateFileSystemObject(key_ksf.BuildTLV());
		}

		/// <summary>
		/// Fixed four-byte command with no data; it removes whatever object the last select left
		/// current.
		/// </summary>
		protected void RemoveSelectedFileSystemObject()
		{
			ByteVector remove_file_system_object_command = new ByteVector(4);
			remove_file_system_object_command.PushBack(0x00);
			remove_file_system_object_command.PushBack(0xE4);
			remove_file_system_object_command.PushBack(0x00);
			remove_file_system_object_command.PushBack(0x00);

			SendCommand(remove_file_system_object_command);
		}



		/// <summary>
		/// Update block: CLA 0x10 and no expected-length byte, so no hash is returned. The final
		/// block with CLA 0x00 must follow to finish the hash.
		/// </summary>
		protected void HashDataBlockGOST34311(ByteVector dataToHash)
		{
			ByteVector hash_gost34311_command = new ByteVector(5 + dataToHash.Size());
			hash_gost34311_command.PushBack(0x10); // cla
			hash_gost34311_command.PushBack(0x2A); // ins
			hash_gost34311_command.PushBack(0x90); // p1
			hash_gost34311_command.PushBack(0x80); // p2
			hash_gost34311_command.PushBack(dataToHash.Size()); // lc
			hash_gost34311_command.Append(dataToHash); // data

			SendCommand(hash_gost34311_command);
		}

		/// <summary>
		/// Final block: CLA 0x00 and an expected length of 0x20, so the returned hash is 32 bytes.
		/// </summary>
		protected ByteVector HashLastDataBlockGOST34311(ByteVector dataToHash)
		{
			ByteVector hash_gost34311_command = new ByteVector(5 + dataToHash.Size() + 1);
			hash_gost34311_command.PushBack(0x00); // cla
			hash_gost34311_command.PushBack(0x2A); // ins
			hash_gost34311_command.PushBack(0x90); // p1
			hash_gost34311_command.PushBack(0x80); // p2
			hash_gost34311_command.PushBack(dataToHash.Size()); // lc
			hash_gost34311_command.Append(dataToHash); // data
			hash_gost34311_command.PushBack(0x20); // le

			return SendCommand(hash_gost34311_command);
		}

		/// <summary>
		/// Identical to HashDataBlockGOST34311; the hash size set up earlier is not repeated in
		/// update blocks.
		/// </summary>
		protected void HashDataBlockGOST3411y12(ByteVector dataToHash)
		{
			ByteVector hash_gost3411y12_command = new ByteVector(5 + dataToHash.Size());
			hash_gost3411y12_command.PushBack(0x10); // cla
			hash_gost3411y12_command.PushBack(0x2A); // ins
			hash_gost3411y12_command.PushBack(0x90); // p1
			hash_gost3411y12_command.PushBack(0x80); // p2
			hash_gost3411y12_command.PushBack(dataToHash.Size()); // lc
			hash_gost3411y12_command.Append(dataToHash); // data

			SendCommand(hash_gost3411y12_command);
		}

		/// <summary>
		/// The expected length follows the requested size: 0x20 (32 bytes) for the 256 size and
		/// 0x40 (64 bytes) for any other value.
		/// </summary>
		protected ByteVector HashLastDataBlockGOST3411y12(GOST3411y12Size hashSize, ByteVector dataToHash)
		{
			ByteVector hash_gost3411y12_command = new ByteVector(5 + dataToHash.Size() + 1);
			hash_gost3411y12_command.PushBack(0x00); // cla
			hash_gost3411y12_command.PushBack(0x2A); // ins
			hash_gost3411y12_command.PushBack(0x90); // p1
			hash_gost3411y12_command.PushBack(0x80); // p2
			hash_gost3411y12_command.PushBack(dataToHash.Size()); // lc
			hash_gost3411y12_command.Append(dataToHash); // data
			if (hashSize == GOST3411y12Size.GOST3411y12Size_256)
				hash_gost3411y12_command.PushBack(0x20); // le
			else
				hash_gost3411y12_command.PushBack(0x40); // le

			return SendCommand(hash_gost3411y12_command);
		}
		
		/// <summary>
		/// Disposes the reader even when it was supplied from outside, so the caller must not keep
		/// using that reader after this.
		/// </summary>
		public void Dispose()
		{
			SmartCardReader.Dispose();
		}
	}
}
