-- The database of the application (T-SQL): tables, then stored procedures.
CREATE TABLE Company_Setup (Company_Name NVARCHAR(100), SW_Modules NVARCHAR(200), TMS_IP NVARCHAR(100), DND_Table_Name NVARCHAR(100), DND_Phone_No_Field_Name NVARCHAR(100))
CREATE TABLE DND_Registry (Phone_No NVARCHAR(20), Opstype NVARCHAR(1))
CREATE TABLE Process (PID INT PRIMARY KEY, Process_Name NVARCHAR(100), WaveFile_With_AgentName BIT, WaveFile_With_ProcessName BIT, WaveFile_With_CampaignName BIT, Hide_Phone_No BIT, Software_BackColor NVARCHAR(20), Font_Size INT, Hide_Branch_At_Agent BIT, Check_DNC BIT, Duplicate_No_In_Process BIT, No_Callback_On_Manual BIT, Call_back_Interval_Time INT)
CREATE TABLE Campaign_Master (Campaign_Id INT PRIMARY KEY, Campaign_Name NVARCHAR(100), Process_Id INT, ACD_Code NVARCHAR(20), Custom_URL NVARCHAR(500), Open_Customize_URL_Only BIT)
CREATE TABLE Agent_Break_Master (Break_Id INT PRIMARY KEY, Break_Name NVARCHAR(50), Break_Time INT)
CREATE TABLE Admin_Extention_Master (Extention_No NVARCHAR(20) PRIMARY KEY, Agent_Name NVARCHAR(100), Campaign_Id INT, Log_In_Time DATETIME, CRM_State NVARCHAR(50), State_Time DATETIME, State NVARCHAR(50), Last_Time DATETIME,
  Connection_Id NVARCHAR(100), Admin_notification NVARCHAR(500), notification_Sender NVARCHAR(100), Caller_Id NVARCHAR(20), API_No NVARCHAR(20), Called_No NVARCHAR(20), crm_unique_id_ext NVARCHAR(100),
  Call_Direction NVARCHAR(10), pbx_command NVARCHAR(20), Break_Id INT, Break_Name NVARCHAR(50), Manual_On BIT DEFAULT 0, Stop_Call_Back BIT DEFAULT 0, SrNo INT, Client_Id NVARCHAR(50), ACD_Code_Ext NVARCHAR(20), DID_No NVARCHAR(20), Unique_Id NVARCHAR(100))
CREATE TABLE Extention_ACD (Extention_No NVARCHAR(20), Campaign_Id INT)
CREATE TABLE Process_Master (PID INT, Field_Name NVARCHAR(100), Field_Description NVARCHAR(100), Control_Type NVARCHAR(50), Field_Type NVARCHAR(50), Control_Width INT, Control_Lines INT, Agent_Editable BIT, Agent_Visible BIT, Allow_Filter BIT,
  Default_Value NVARCHAR(100), Combo_Value NVARCHAR(2000), By_Other_DB BIT, Java_Script NVARCHAR(2000), Add_In_Wave_File BIT, Order_No INT)
CREATE TABLE Process_Log (PID INT, Field_Name NVARCHAR(100), Field_Description NVARCHAR(100), Control_Type NVARCHAR(50), Field_Type NVARCHAR(50), Control_Width INT, Control_Lines INT, Agent_Editable BIT, Allow_Filter BIT,
  Default_Value NVARCHAR(100), Combo_Value NVARCHAR(2000), By_Other_DB BIT, Java_Script NVARCHAR(2000), Order_No INT)
CREATE TABLE Branch_Master (Branch_Id INT PRIMARY KEY, Branch_Name NVARCHAR(100))
CREATE TABLE CallStatus (Pid INT, Call_Status NVARCHAR(100))
CREATE TABLE HangupCause_Master (HangupCause_Code INT PRIMARY KEY, Hangup_Cause NVARCHAR(100))
CREATE TABLE Address_Book_Master (Ad_Id INT PRIMARY KEY, Contact_Pers NVARCHAR(100))
CREATE TABLE Address_Book_Detail (auto_e_no INT IDENTITY(1,1) PRIMARY KEY, Ad_Id INT, Phone_No NVARCHAR(20))
CREATE TABLE Script_Master (Script_Id INT PRIMARY KEY, isCustomizeURL BIT)
CREATE TABLE DID_Master (DID_No NVARCHAR(20) PRIMARY KEY, Script_Id INT, DID_Customize_URL NVARCHAR(500))
CREATE TABLE JALRABEX_LOG (Log_Id INT IDENTITY(1,1) PRIMARY KEY, Log_Date DATETIME, LEAP_AUTH_ID NVARCHAR(100), Response NVARCHAR(500), Response_For NVARCHAR(50))
CREATE TABLE Rendaro_Api_Log (Log_Id INT IDENTITY(1,1) PRIMARY KEY, Phone_No NVARCHAR(20), Request NVARCHAR(2000), response NVARCHAR(1000), rejectedColumn NVARCHAR(100))
CREATE TABLE QA_Audit (QA_Id INT IDENTITY(1,1) PRIMARY KEY, Agent_Name NVARCHAR(100), Audit_Date DATETIME, Score INT, Max_Score INT)

-- Process 1 (JalraBex call status)
CREATE TABLE Process_1_Log (Log_Id INT IDENTITY(1,1) PRIMARY KEY, Master_Id INT, SrNo INT, Phone_No NVARCHAR(20), Start_Time DATETIME, End_Time DATETIME, CallStatus NVARCHAR(100), SAN_Sub_Disposition NVARCHAR(100), HangupCause_Code INT, Agent_Name NVARCHAR(100))

-- Process 2 (the agents' sales process, fed by SQLServer.aspx)
CREATE TABLE Process_2_Master (Master_Id INT IDENTITY(1,1) PRIMARY KEY, Phone_No NVARCHAR(20), Name NVARCHAR(100), Email NVARCHAR(100), Priority DECIMAL(18,2), Region NVARCHAR(50), City NVARCHAR(50), Groups NVARCHAR(50),
  Language NVARCHAR(50), Is_VIP BIT DEFAULT 0, Registered_On DATETIME, Alternatenumber NVARCHAR(20), Referred_Phone_No NVARCHAR(20), Branch_Id INT, Lead_source NVARCHAR(50), Lead_Status NVARCHAR(50),
  SAN_InsertDate DATETIME, SAN_FileName NVARCHAR(100), SAN_DNC BIT)
CREATE TABLE Campaign_2_Mapping (SrNo INT IDENTITY(1,1) PRIMARY KEY, Campaign_Id INT, Customer_Id INT, Dialed BIT, No_Of_Attempts INT, Do_Not_Call BIT, Stop_Calling BIT, File_Id INT, Call_Again_PhoneNo NVARCHAR(20),
  Call_Again_Time DATETIME, Call_Again_Type NVARCHAR(50), Agent_Id NVARCHAR(100), Map_To_Agent BIT, Disposition NVARCHAR(100))
CREATE TABLE Process_2_Log (Log_Id INT IDENTITY(1,1) PRIMARY KEY, Master_Id INT, SrNo INT, Phone_No NVARCHAR(20), Start_Time DATETIME, End_Time DATETIME, CallStatus NVARCHAR(100), SAN_Sub_Disposition NVARCHAR(100),
  HangupCause_Code INT, Agent_Name NVARCHAR(100), Call_Remarks NVARCHAR(500))
CREATE TABLE File_2_Master (File_Id INT IDENTITY(1,1) PRIMARY KEY, File_Name NVARCHAR(100), Inserted_On DATETIME, Updated_On DATETIME, IsActive BIT, Mark_For_Deletion BIT)

-- Process 4 (auth ids)
CREATE TABLE Process_4_Master (Master_Id INT IDENTITY(1,1) PRIMARY KEY, LEAP_AUTH_ID NVARCHAR(100), Phone_No NVARCHAR(20))
CREATE TABLE Process_4_Log (Log_Id INT IDENTITY(1,1) PRIMARY KEY, Master_Id INT, Phone_No NVARCHAR(20), Start_Time DATETIME, CallStatus NVARCHAR(100), HangupCause_Code INT)
GO

-- Sets the extension's CRM state and, for a call, its number, unique id and direction
CREATE PROCEDURE UpdateCRMState @State NVARCHAR(50), @Extention_No NVARCHAR(20), @Phone_No NVARCHAR(20), @Unique_Id NVARCHAR(100), @Agent_Name NVARCHAR(100),
  @Pid INT, @Campaign_Id INT, @Client_Id NVARCHAR(50), @SrNo INT, @Direction NVARCHAR(10)
AS
BEGIN
  UPDATE Admin_Extention_Master SET CRM_State = @State, State_Time = GETDATE() WHERE Extention_No = @Extention_No
  IF @Phone_No <> ''
    UPDATE Admin_Extention_Master SET Called_No = @Phone_No, crm_unique_id_ext = @Unique_Id, Call_Direction = @Direction WHERE Extention_No = @Extention_No
END
GO

-- The preview-dialing lists of a process (# stands for the pid); @Filter holds its own AND ... and ORDER BY ...
-- A search shows the columns of getNeedToCall too, as the grid keeps them
CREATE PROCEDURE sp_PreviewDialing @Pid INT, @CampaignId INT, @AgentName NVARCHAR(100), @Mode NVARCHAR(50), @Filter NVARCHAR(MAX) = ''
AS
BEGIN
  DECLARE @sql NVARCHAR(MAX)
  DECLARE @joins NVARCHAR(MAX) = ' LEFT JOIN Branch_Master ON Branch_Master.Branch_Id = Process_#_Master.Branch_Id LEFT JOIN Process_#_Log ON Process_#_Log.Log_Id = (SELECT MAX(Log_Id) FROM Process_#_Log WHERE Process_#_Log.Master_Id = Process_#_Master.Master_Id)'
  IF @Mode = 'getNeedToCall'
    SET @sql = 'SELECT TOP 100 SrNo, Master_Id, Phone_No PhoneNo, Name, Region, No_Of_Attempts FROM Process_#_Master JOIN Campaign_#_Mapping ON Customer_Id = Master_Id WHERE Campaign_Id = @CampaignId AND Dialed = 0 AND (Do_Not_Call = 0 OR Do_Not_Call IS NULL) ORDER BY No_Of_Attempts, SrNo'
  IF @Mode = 'getFollowUp'
    SET @sql = 'SELECT TOP 100 SrNo, Master_Id, Phone_No PhoneNo, Name, Call_Again_Time, Call_Again_Type FROM Process_#_Master JOIN Campaign_#_Mapping ON Customer_Id = Master_Id WHERE Campaign_Id = @CampaignId AND Agent_Id = @AgentName AND Dialed = 0 AND Call_Again_Time IS NOT NULL ORDER BY Call_Again_Time'
  IF @Mode = 'LatestView'
    SET @sql = 'SELECT TOP 10 Process_#_Log.SrNo, Process_#_Log.Master_Id, Process_#_Log.Phone_No, Name, CallStatus, Start_Time FROM Process_#_Log JOIN Process_#_Master ON Process_#_Master.Master_Id = Process_#_Log.Master_Id WHERE Agent_Name = @AgentName ORDER BY Log_Id DESC'
  IF @Mode = 'SearchData'
    SET @sql = 'SELECT TOP 100 Campaign_#_Mapping.SrNo, Process_#_Master.Master_Id, Process_#_Master.Phone_No PhoneNo, Name, Region, No_Of_Attempts, City, Groups, Disposition, Branch_Name FROM Process_#_Master JOIN Campaign_#_Mapping ON Customer_Id = Process_#_Master.Master_Id' + @joins + ' WHERE Campaign_Id = @CampaignId '
  IF @Mode = 'SearchMasterDataOnly'
    SET @sql = 'SELECT TOP 100 NULL SrNo, Process_#_Master.Master_Id, Process_#_Master.Phone_No PhoneNo, Name, Region, NULL No_Of_Attempts, City, Groups, NULL Disposition, Branch_Name FROM Process_#_Master' + @joins + ' WHERE 1 = 1 '
  SET @sql = REPLACE(@sql, '#', CONVERT(VARCHAR(10), @Pid)) + ' ' + @Filter
  EXEC sp_executesql @sql, N'@CampaignId INT, @AgentName NVARCHAR(100)', @CampaignId = @CampaignId, @AgentName = @AgentName
END
GO

-- The agent's due call-backs in the campaigns of the comma list
CREATE PROCEDURE getCallBack @ProcessId INT, @CampaignId NVARCHAR(500), @AgentName NVARCHAR(100)
AS
BEGIN
  DECLARE @sql NVARCHAR(MAX) = 'SELECT SrNo FROM Campaign_' + CONVERT(VARCHAR(10), @ProcessId) + '_Mapping WHERE Dialed = 0 AND Call_Again_Time <= GETDATE() AND '','' + @CampaignId + '','' LIKE ''%,'' + CONVERT(VARCHAR(10), Campaign_Id) + '',%'' AND (Agent_Id = @AgentName OR Agent_Id IS NULL)'
  EXEC sp_executesql @sql, N'@CampaignId NVARCHAR(500), @AgentName NVARCHAR(100)', @CampaignId = @CampaignId, @AgentName = @AgentName
END
GO

-- Calls of the process by status
CREATE PROCEDURE GETJALRABEXSTATUS @PID INT
AS
EXEC('SELECT ISNULL(CallStatus, ''WIP'') CallStatus, COUNT(*) Total FROM Process_' + CONVERT(VARCHAR(10), @PID) + '_Log GROUP BY ISNULL(CallStatus, ''WIP'') ORDER BY 1')
GO

CREATE PROCEDURE GET_QA_DASHBOARD @Agent_Name NVARCHAR(100)
AS
SELECT COUNT(QA_Id) Audits, SUM(Score) Score, SUM(Max_Score) Max_Score FROM QA_Audit WHERE Agent_Name = @Agent_Name
GO

CREATE PROCEDURE get_QA_Dashboard_Month @Agent_Name NVARCHAR(100)
AS
SELECT COUNT(QA_Id) Audits, SUM(Score) Score, SUM(Max_Score) Max_Score FROM QA_Audit WHERE Agent_Name = @Agent_Name AND DATEDIFF(mm, Audit_Date, GETDATE()) = 0
GO

CREATE PROCEDURE get_QA_Dashboard_week @Agent_Name NVARCHAR(100)
AS
SELECT COUNT(QA_Id) Audits, SUM(Score) Score, SUM(Max_Score) Max_Score FROM QA_Audit WHERE Agent_Name = @Agent_Name AND DATEDIFF(wk, Audit_Date, GETDATE()) = 0
GO
