/*
 * Handles the gRPC unit operations over the TbUnits table of the injected AppDbContext. These
 * cover inserting a batch of units, overwriting a unit from a request, listing the units of a
 * tower block under several filters, reading one unit or its owner, tenant and document data, and
 * deleting one unit or every unit of a tower block. Insert and update methods catch any exception
 * and report it as a Fail UnitResponse. Single-unit readers throw a NotFound RpcException instead.
 * List readers project rows into UnitModel messages inside the query, then copy them into the
 * repeated Units field of a UnitsList.
 */
using Grpc.Core;
using RMS.GrpcService.Context;
using Microsoft.AspNetCore.Authorization;
using RMS.GrpcService.Commons;
using RMS.Utility.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.Http;
using System.Security.Cryptography;
using System;
using Microsoft.AspNetCore.Server.IIS.Core;
using RMS.GrpcService.Infrastructure.Repositories.Contracts;

namespace RMS.GrpcService.Services;

public partial class UnitService : RpcUnit.RpcUnitBase
{
    /// <summary>
    /// Keeps the database context and auth configuration in fields for the handlers below. Every
    /// handler reads and writes through _db, so all calls on one service instance share its change
    /// tracker.
    /// </summary>
    public UnitService(AppDbContext db, AuthConfig authConfig)
    {
        _db = db;
        _authConfig = authConfig;
    }

    /// <summary>
    /// ASP.NET Core authorization checks the caller's role claims against these five names before
    /// the body runs. A caller with none of them is refused without reaching the code.
    /// </summary>
    [Authorize(Roles = "SuperAdministrator,Administrator,UnitAdmin,User,ManagementAdmin")]
     public override async Task<UnitResponse> InsertUnit(UnitRequestList request, ServerCallContext context)
      {
           // An empty Units list is answered with Fail before any database work, so nothing is
           // inserted.
           if (request.Units.Count == 0)
              {
                return new UnitResponse
                {
                    Result = StaticResource.Fail,
                    Message = "SomeThing wrong: Argument is null",
                };
              }
             
            // Everything from mapping to saving sits inside this try, so a failure on any unit
            // ends the loop and becomes a Fail reply.
            try
            {
                // Each unit is added and saved on its own, so units are committed one at a time.
                // For example, if the third of five units fails, the first two stay in the
                // database while the reply reports Fail with the exception text.
                foreach(UnitRequest unit in request.Units){
                    // FloorNumber is narrowed from the request's integer to short with an
                    // unchecked cast, so values above 32767 wrap instead of failing; for example,
                    // 40000 is stored as 40000 - 65536 = -25536. InactiveTime is stamped with the
                    // server's local time here, while UpdateUnit and UpdateTenantUnit stamp
                    // DateTime.UtcNow.
                    TbUnit newUnit = new()
                    {
                        ResidenceId= unit.ResidenceId,
                        TowerBlockId= unit.TowerBlockId,
                        TypeCode= (short)unit.TowerBlockId,
                        UnitTypeId= unit.UnitType,
                        UnitGrId= unit.UnitGroupId,
                        FloorNumber = (short)unit.FloorNumber,
                        NumberOfBedroom= unit.NumberOfBedroom,
                        ToiletNumber = unit.ToiletNumber,
                        SuperBuildArea= unit.SuperBuildArea,
                        PlotArea= unit.PlotArea,
                        CornerViewType= unit.CornerViewType,
                        Identity= unit.Identity,
                        YearOfConstruction= unit.YearOfConstruction,
                        SuperBuildAreaRate= unit.SuperBuildAreaRate,
                        UndividedShareOfPlotArea = unit.UndividedShareOfPlotArea,                        
                        UndividedShareOfPlotAreaRate= unit.UndividedShareOfPlotAreaRate,                        
                        ParkingAreaRate= unit.ParkingAreaRate,                        
                        UtilityShare= unit.UtilityShare,                        
                        UtilityShareRate= unit.UtilityShareRate,
                        VatRate= unit.VatRate,                        
                        VatFee= unit.VatFee,
                        MaintenenceAmount= unit.MaintenenceAmount,
                        AdvanceAmount= unit.AdvanceAmount,
                        CarryForward = unit.CarryForward,
                        InactiveTime = DateTime.Now
                    };

                    // AddAsync only starts tracking the new entity. The INSERT is sent by the
                    // SaveChangesAsync call right after it, once per loop pass.
                    await _db.TbUnits.AddAsync(newUnit).ConfigureAwait(false);
                    await _db.SaveChangesAsync().ConfigureAwait(false);

                }
                
                // Reached only after every unit in the list has been saved without an exception.
                return new UnitResponse
                {
                    Result = StaticResource.Success,
                    Message = "Saved successfully",
                };
            }
            catch (Exception ex)
            {
                // The exception message is appended to the reply text. Units saved in earlier loop
                // passes are not rolled back, so a Fail reply can still mean some units were
                // stored.
                return new UnitResponse
                {
                    Result = StaticResource.Fail,
                    Message = "SomeThing wrong: "+ex.Message,
                }; 
            }
      }
      
       /// <summary>
       /// Overwrites a stored unit, picked by request.UnitId, with the values carried in the
       /// request and reports the outcome in a UnitResponse rather than a gRPC error.
       /// </summary>
       public override async Task<UnitResponse> UpdateUnit(UnitRequest request, ServerCallContext context)
      {
           // A null request is answered with Fail and no database access.
           if (request is null)
              {
                return new UnitResponse
                {
                    Result = StaticResource.Fail,
                    Message = "SomeThing wrong: Argument is null",
                };
              }
             
            try
            {
                // A new, untracked TbUnit carrying the request's UnitId is built instead of
                // loading the row first, so no read happens before the write. The request's
                // TenentId feeds TenantId, and InactiveTime is set to the current UTC time on
                // every update.
                TbUnit unit = new TbUnit
                {
                    UnitId = request.UnitId,
                    ResidenceId = request.ResidenceId,
                    TowerBlockId = (short)request.TowerBlockId,
                    FloorNumber = (short)request.FloorNumber,
                    NumberOfBedroom = request.NumberOfBedroom,
                    ToiletNumber = request.ToiletNumber,
                    SuperBuildArea = request.SuperBuildArea,
                    PlotArea = request.PlotArea,
                    CornerViewType = request.CornerViewType,
                    Identity = request.Identity,
                    YearOfConstruction = request.YearOfConstruction,
                    SuperBuildAreaRate = request.SuperBuildAreaRate,
                    UndividedShareOfPlotArea = request.UndividedShareOfPlotArea,
                    UndividedShareOfPlotAreaRate = request.UndividedShareOfPlotAreaRate,
                    ParkingAreaRate = request.ParkingAreaRate,
                    UtilityShare = request.UtilityShare,
                    UtilityShareRate = request.UtilityShareRate,
                    VatRate = request.VatRate,
                    VatFee = request.VatFee,
                    MaintenenceAmount = request.MaintenenceAmount,
                    AdvanceAmount = request.AdvanceAmount,
                    CarryForward = request.CarryForward,
                    OwnerId = request.OwnerId,
                    TenantId = request.TenentId,
                    SoldStatus = (bool)request.SoldStatus,
                    InactiveTime = DateTime.UtcNow,
                    UnitTypeId = request.UnitType,
                    UnitHold = (bool)request.UnitHold,
                    UnitKey = request.UnitKey
                };

                 // Update attaches the entity in the Modified state with every mapped property
                 // marked changed. The UPDATE therefore writes all columns, and any TbUnit
                 // property not assigned in the initializer above is written with its default
                 // value.
                 _db.TbUnits.Update(unit);
                 // UnitGrId and TypeCode are unmarked so the UPDATE leaves their stored values as
                 // they are. These two lines must come after Update, because Update is what marks
                 // them modified in the first place.
                 _db.Entry(unit).Property(x => x.UnitGrId).IsModified = false;
                 _db.Entry(unit).Property(x => x.TypeCode).IsModified = false;
                 // If no row has this UnitId, EF Core sees zero affected rows and throws
                 // DbUpdateConcurrencyException. The catch below turns it into a Fail response.
                 await _db.SaveChangesAsync().ConfigureAwait(false);

                // Success is reported only after SaveChangesAsync returns.
                return new UnitResponse
                {
                    Result = StaticResource.Success,
                    Message = "Updated successfully",
                };
            }
            catch (Exception ex)
            {
                // Database and mapping errors alike come back as Fail with the exception message.
                return new UnitResponse
                {
                    Result = StaticResource.Fail,
                    Message = "SomeThing wrong: "+ex.Message,
                }; 
            }
      }
      
      
      /// <summary>
      /// Lists the sold units in one tower block of one residence, ordered by UnitId. Display names
      /// are resolved from the related TowerBlock, UnitType, Owner, Tenant, UnitGr and Residence
      /// rows.
      /// </summary>
      public override async Task<UnitsList> GetSoldUnitList(ResidentUnitListLookupModel request, ServerCallContext context)
      {
          // Both branches of the filter require the same tower block, residence and SoldStatus
          // true, so the test of request.ResidenceId against an empty string does not change which
          // rows match. TowerBlockName falls back to TowerBlockNumber when the name is empty: a
          // block with name "" and number "B2" is shown as "B2". Absent UnitType, Owner, Tenant or
          // UnitGr give null names. The projection runs inside the query, so only the selected
          // columns are fetched.
          var units= await _db.TbUnits
             .Where(u=>(u.TowerBlockId == request.TowerBlockId && u.SoldStatus == true && u.ResidenceId == request.FkResidenceId)||
             (request.ResidenceId == "" && u.TowerBlockId == request.TowerBlockId && u.SoldStatus == true && u.ResidenceId == request.FkResidenceId)
             )
             .OrderBy(u=>u.UnitId)
             .Select(u=> new UnitModel
             {
                UnitId=u.UnitId,
                ResidenceId = u.ResidenceId,
                TowerBlockId = u.TowerBlockId,
                FloorNumber = u.FloorNumber,
                NumberOfBedroom = u.NumberOfBedroom,
                SuperBuildArea = u.SuperBuildArea,
                PlotArea = u.PlotArea,
                CornerViewType = u.CornerViewType,
                Identity = u.Identity,
                YearOfConstruction = u.YearOfConstruction,
                SuperBuildAreaRate = u.SuperBuildAreaRate,
                UndividedShareOfPlotArea = u.UndividedShareOfPlotArea,
                UndividedShareOfPlotAreaRate = u.UndividedShareOfPlotAreaRate,
                ParkingAreaRate = u.ParkingAreaRate,
                UtilityShare = u.UtilityShare,
                UtilityShareRate= u.UtilityShareRate,
                VatRate=u.VatRate,
                VatFee = u.VatFee,
                MaintenenceAmount = u.MaintenenceAmount,
                AdvanceAmount = u.AdvanceAmount,
                CarryForward = u.CarryForward,
                OwnerId= u.OwnerId,
                TenantId = u.TenantId,
                SoldStatus = u.SoldStatus,
                InactiveTime = u.InactiveTime,
                UnitHold= u.UnitHold,
                TowerBlockName = u.TowerBlock.TowerBlockName.Length>0? u.TowerBlock.TowerBlockName:u.TowerBlock.TowerBlockNumber,
                UnitType = u.UnitType != null ? u.UnitType.UnitTypeName : null,
                OwnerName =u.Owner != null ? u.Owner.Name : null,
                TenantName = u.Tenant != null ? u.Tenant.Name : null,
                UnitGroupName =u.UnitGr != null ? u.UnitGr.UnitGrName : null,
                ResidenceName = u.Residence.ResidenceName,
                UnitKey=u.UnitKey
             })
             .ToArrayAsync()
             .ConfigureAwait(false);

             // Protobuf repeated fields such as Units have no setter, so the fetched models are
             // added one by one.
             UnitsList unitList = new UnitsList();

             // A query that matches nothing leaves the list empty; the reply is an empty
             // UnitsList, not an error.
             foreach (UnitModel unit in units)
             {
                 unitList.Units.Add(unit);
             }

             return unitList;
      }
      
       /// <summary>
       /// Same sold-units filter and ordering as GetSoldUnitList, keyed by a UnitListLookupModel.
       /// TowerBlockName is taken as stored, without the TowerBlockNumber fallback, and
       /// CarryForward is not projected, so the client receives its default value.
       /// </summary>
       public override async Task<UnitsList> GetSoldUnitListById(UnitListLookupModel request, ServerCallContext context)
      {
           var units= await _db.TbUnits
             .Where(u=>u.TowerBlockId == request.TowerBlockId && u.SoldStatus == true && u.ResidenceId == request.FkResidenceId)
             .OrderBy(u=>u.UnitId)
             .Select(u=> new UnitModel
             {
                UnitId=u.UnitId,
                ResidenceId = u.ResidenceId,
                TowerBlockId = u.TowerBlockId,
                FloorNumber = u.FloorNumber,
                NumberOfBedroom = u.NumberOfBedroom,
                SuperBuildArea = u.SuperBuildArea,
                PlotArea = u.PlotArea,
                CornerViewType = u.CornerViewType,
                Identity = u.Identity,
                YearOfConstruction = u.YearOfConstruction,
                SuperBuildAreaRate = u.SuperBuildAreaRate,
                UndividedShareOfPlotArea = u.UndividedShareOfPlotArea,
                UndividedShareOfPlotAreaRate = u.UndividedShareOfPlotAreaRate,
                ParkingAreaRate = u.ParkingAreaRate,
                UtilityShare = u.UtilityShare,
                UtilityShareRate= u.UtilityShareRate,
                VatRate=u.VatRate,
                VatFee = u.VatFee,
                MaintenenceAmount = u.MaintenenceAmount,
                AdvanceAmount = u.AdvanceAmount,
                OwnerId= u.OwnerId,
                TenantId = u.TenantId,
                SoldStatus = u.SoldStatus,
                InactiveTime = u.InactiveTime,
                UnitHold = u.UnitHold,
                TowerBlockName = u.TowerBlock.TowerBlockName ,
                UnitType = u.UnitType != null ? u.UnitType.UnitTypeName : null,
                OwnerName =u.Owner != null ? u.Owner.Name : null,
                TenantName = u.Tenant != null ? u.Tenant.Name : null,
                UnitGroupName =u.UnitGr != null ? u.UnitGr.UnitGrName : null,
                ResidenceName = u.Residence.ResidenceName,
                UnitKey=u.UnitKey
             })
             .ToArrayAsync()
             .ConfigureAwait(false);

             // Copied into the repeated Units field for the same reason as in GetSoldUnitList.
             UnitsList unitList = new UnitsList();

             foreach (UnitModel unit in units)
             {
                 unitList.Units.Add(unit);
             }

             return unitList;
      }
      
      
       /// <summary>
       /// Lists every unit in a tower block of a residence, sold or not, ordered by UnitId.
       /// </summary>
       public override async Task<UnitsList> GetUnitListById(UnitListLookupModel request, ServerCallContext context)
      {
           // This projection includes CarryForward but not UnitHold, so UnitHold arrives at its
           // default.
           var units= await _db.TbUnits
             .Where(u=>u.TowerBlockId == request.TowerBlockId && u.ResidenceId == request.FkResidenceId)
             .OrderBy(u=>u.UnitId)
             .Select(u=> new UnitModel
             {
                UnitId=u.UnitId,
                ResidenceId = u.ResidenceId,
                TowerBlockId = u.TowerBlockId,
                FloorNumber = u.FloorNumber,
                NumberOfBedroom = u.NumberOfBedroom,
                SuperBuildArea = u.SuperBuildArea,
                PlotArea = u.PlotArea,
                CornerViewType = u.CornerViewType,
                Identity = u.Identity,
                YearOfConstruction = u.YearOfConstruction,
                SuperBuildAreaRate = u.SuperBuildAreaRate,
                UndividedShareOfPlotArea = u.UndividedShareOfPlotArea,
                UndividedShareOfPlotAreaRate = u.UndividedShareOfPlotAreaRate,
                ParkingAreaRate = u.ParkingAreaRate,
                UtilityShare = u.UtilityShare,
                UtilityShareRate= u.UtilityShareRate,
                VatRate=u.VatRate,
                VatFee = u.VatFee,
                MaintenenceAmount = u.MaintenenceAmount,
                CarryForward = u.CarryForward,
                AdvanceAmount = u.AdvanceAmount,
                OwnerId= u.OwnerId,
                TenantId = u.TenantId,
                SoldStatus = u.SoldStatus,
                InactiveTime = u.InactiveTime,
                TowerBlockName = u.TowerBlock.TowerBlockName ,
                UnitType = u.UnitType != null ? u.UnitType.UnitTypeName : null,
                OwnerName =u.Owner != null ? u.Owner.Name : null,
                TenantName = u.Tenant != null ? u.Tenant.Name : null,
                UnitGroupName =u.UnitGr != null ? u.UnitGr.UnitGrName : null,
                ResidenceName = u.Residence.ResidenceName,
                UnitKey=u.UnitKey
             })
             .ToArrayAsync()
             .ConfigureAwait(false);

             UnitsList unitList = new UnitsList();

             foreach (UnitModel unit in units)
             {
                 unitList.Units.Add(unit);
             }

             return unitList;
      }
      
       /// <summary>
       /// Overwrites a unit the same way UpdateUnit does: a detached entity is built from the
       /// request, and UnitGrId and TypeCode keep their stored values.
       /// </summary>
       public override async Task<UnitResponse> UpdateTenantUnit(UnitRequest request, ServerCallContext context)
      {
           if (request is null)
              {
                return new UnitResponse
                {
                    Result = StaticResource.Fail,
                    Message = "SomeThing wrong: Argument is null",
                };
              }
             
            // As in UpdateUnit, all failures are caught here and reported as Fail.
            try
            {
                // The request fields and the columns they set match UpdateUnit's, including
                // TenentId feeding TenantId and UTC InactiveTime. Keep the two mappings in step
                // when a field is added to either.
                TbUnit unit = new TbUnit
                {
                    UnitId = request.UnitId,
                    UnitTypeId = request.UnitType,
                    ResidenceId = request.ResidenceId,
                    TowerBlockId = (short)request.TowerBlockId,
                    FloorNumber = (short)request.FloorNumber,
                    NumberOfBedroom = request.NumberOfBedroom,
                    ToiletNumber = request.ToiletNumber,
                    SuperBuildArea = request.SuperBuildArea,
                    PlotArea = request.PlotArea,
                    CornerViewType = request.CornerViewType,
                    Identity = request.Identity,
                    YearOfConstruction = request.YearOfConstruction,
                    SuperBuildAreaRate = request.SuperBuildAreaRate,
                    UndividedShareOfPlotArea = request.UndividedShareOfPlotArea,
                    UndividedShareOfPlotAreaRate = request.UndividedShareOfPlotAreaRate,
                    ParkingAreaRate = request.ParkingAreaRate,
                    UtilityShare = request.UtilityShare,
                    UtilityShareRate = request.UtilityShareRate,
                    VatRate = request.VatRate,
                    VatFee = request.VatFee,
                    MaintenenceAmount = request.MaintenenceAmount,
                    AdvanceAmount = request.AdvanceAmount,
                    CarryForward = request.CarryForward,
                    OwnerId = request.OwnerId,
                    TenantId = request.TenentId,
                    SoldStatus = (bool)request.SoldStatus,
                    InactiveTime = DateTime.UtcNow,
                    UnitHold = (bool)request.UnitHold,
                    UnitKey = request.UnitKey
                   
                     
                };

                 // Update must come before the IsModified resets on the next two lines. A UnitId
                 // with no stored row makes SaveChangesAsync throw, and that exception is caught
                 // below.
                 _db.TbUnits.Update(unit);
                 _db.Entry(unit).Property(x => x.UnitGrId).IsModified = false;
                 _db.Entry(unit).Property(x => x.TypeCode).IsModified = false;
                 await _db.SaveChangesAsync().ConfigureAwait(false);

                return new UnitResponse
                {
                    Result = StaticResource.Success,
                    Message = "Updated successfully",
                };
            }
            catch (Exception ex)
            {
                return new UnitResponse
                {
                    Result = StaticResource.Fail,
                    Message = "SomeThing wrong: "+ex.Message,
                }; 
            }
      }
      
      
      /// <summary>
      /// Restricts the tower-block listing to units whose OwnerId equals request.OwnerId. A unit
      /// with no owner has a null OwnerId and never matches.
      /// </summary>
      public override async Task<UnitsList> GetResidentOwnerUnitListById(ResidentUnitListOwnerLookupModel request, ServerCallContext context)
      {
          // The ordering by UnitId and the name lookups are the same as in the other list readers.
          // This projection carries UnitHold but not CarryForward.
          var units= await _db.TbUnits
             .Where(u=>u.TowerBlockId == request.TowerBlockId && u.ResidenceId == request.FkResidenceId && u.OwnerId==request.OwnerId)
             .OrderBy(u=>u.UnitId)
             .Select(u=> new UnitModel
             {
                UnitId = u.UnitId,
                ResidenceId = u.ResidenceId,
                TowerBlockId = u.TowerBlockId,
                FloorNumber = u.FloorNumber,
                NumberOfBedroom = u.NumberOfBedroom,
                SuperBuildArea = u.SuperBuildArea,
                PlotArea = u.PlotArea,
                CornerViewType = u.CornerViewType,
                Identity = u.Identity,
                YearOfConstruction = u.YearOfConstruction,
                SuperBuildAreaRate = u.SuperBuildAreaRate,
                UndividedShareOfPlotArea = u.UndividedShareOfPlotArea,
                UndividedShareOfPlotAreaRate = u.UndividedShareOfPlotAreaRate,
                ParkingAreaRate = u.ParkingAreaRate,
                UtilityShare = u.UtilityShare,
                UtilityShareRate = u.UtilityShareRate,
                VatRate = u.VatRate,
                VatFee = u.VatFee,
                MaintenenceAmount = u.MaintenenceAmount,
                AdvanceAmount = u.AdvanceAmount,
                OwnerId = u.OwnerId,
                TenantId = u.TenantId,
                SoldStatus = u.SoldStatus,
                InactiveTime = u.InactiveTime,
                UnitHold = u.UnitHold,
                TowerBlockName =  u.TowerBlock.TowerBlockName,
                UnitType = u.UnitType != null ? u.UnitType.UnitTypeName : null,
                OwnerName =u.Owner != null ? u.Owner.Name : null,
                TenantName = u.Tenant != null ? u.Tenant.Name : null,
                UnitGroupName =u.UnitGr != null ? u.UnitGr.UnitGrName : null,
                ResidenceName = u.Residence.ResidenceName,
                UnitKey = u.UnitKey
             })
             .ToArrayAsync()
             .ConfigureAwait(false);

             // An owner with no units in the block gets an empty list.
             UnitsList unitList = new UnitsList();

             foreach (UnitModel unit in units)
             {
                 unitList.Units.Add(unit);
             }

             return unitList;
      }
      
      
       /// <summary>
       /// Uses the same tower block and residence filter as GetUnitListById, sold or not, but takes
       /// a ResidentUnitListLookupModel.
       /// </summary>
       public override async Task<UnitsList> GetResidentUnitListById(ResidentUnitListLookupModel request, ServerCallContext context)
      {
           // Unlike GetUnitListById, this projection carries UnitHold and leaves CarryForward
           // unset.
           var units= await _db.TbUnits
             .Where(u=>u.TowerBlockId == request.TowerBlockId && u.ResidenceId == request.FkResidenceId)
             .OrderBy(u=>u.UnitId)
             .Select(u=> new UnitModel
             {
                UnitId=u.UnitId,
                ResidenceId = u.ResidenceId,
                TowerBlockId = u.TowerBlockId,
                FloorNumber = u.FloorNumber,
                NumberOfBedroom = u.NumberOfBedroom,
                SuperBuildArea = u.SuperBuildArea,
                PlotArea = u.PlotArea,
                CornerViewType = u.CornerViewType,
                Identity = u.Identity,
                YearOfConstruction = u.YearOfConstruction,
                SuperBuildAreaRate = u.SuperBuildAreaRate,
                UndividedShareOfPlotArea = u.UndividedShareOfPlotArea,
                UndividedShareOfPlotAreaRate = u.UndividedShareOfPlotAreaRate,
                ParkingAreaRate = u.ParkingAreaRate,
                UtilityShare = u.UtilityShare,
                UtilityShareRate= u.UtilityShareRate,
                VatRate=u.VatRate,
                VatFee = u.VatFee,
                MaintenenceAmount = u.MaintenenceAmount,
                AdvanceAmount = u.AdvanceAmount,
                OwnerId= u.OwnerId,
                TenantId = u.TenantId,
                SoldStatus = u.SoldStatus,
                InactiveTime = u.InactiveTime,
                UnitHold = u.UnitHold,
                TowerBlockName = u.TowerBlock.TowerBlockName,
                UnitType = u.UnitType != null ? u.UnitType.UnitTypeName : null,
                OwnerName =u.Owner != null ? u.Owner.Name : null,
                TenantName = u.Tenant != null ? u.Tenant.Name : null,
                UnitGroupName =u.UnitGr != null ? u.UnitGr.UnitGrName : null,
                ResidenceName = u.Residence.ResidenceName,
                UnitKey=u.UnitKey
             })
             .ToArrayAsync()
             .ConfigureAwait(false);

             UnitsList unitList = new UnitsList();

             foreach (UnitModel unit in units)
             {
                 unitList.Units.Add(unit);
             }

             return unitList;
      }
       
       /// <summary>
       /// Adds SoldStatus == true to the GetResidentUnitListById filter, so for equal ids it
       /// returns the same rows as GetSoldUnitListById.
       /// </summary>
       public override async Task<UnitsList> GetSoldResidentUnitListById(ResidentUnitListLookupModel request, ServerCallContext context)
      {
           var units= await _db.TbUnits
             .Where(u=>u.TowerBlockId == request.TowerBlockId && u.ResidenceId == request.FkResidenceId && u.SoldStatus == true)
             .OrderBy(u=>u.UnitId)
             .Select(u=> new UnitModel
             {
                UnitId=u.UnitId,
                ResidenceId = u.ResidenceId,
                TowerBlockId = u.TowerBlockId,
                FloorNumber = u.FloorNumber,
                NumberOfBedroom = u.NumberOfBedroom,
                SuperBuildArea = u.SuperBuildArea,
                PlotArea = u.PlotArea,
                CornerViewType = u.CornerViewType,
                Identity = u.Identity,
                YearOfConstruction = u.YearOfConstruction,
                SuperBuildAreaRate = u.SuperBuildAreaRate,
                UndividedShareOfPlotArea = u.UndividedShareOfPlotArea,
                UndividedShareOfPlotAreaRate = u.UndividedShareOfPlotAreaRate,
                ParkingAreaRate = u.ParkingAreaRate,
                UtilityShare = u.UtilityShare,
                UtilityShareRate= u.UtilityShareRate,
                VatRate=u.VatRate,
                VatFee = u.VatFee,
                MaintenenceAmount = u.MaintenenceAmount,
                AdvanceAmount = u.AdvanceAmount,
                OwnerId= u.OwnerId,
                TenantId = u.TenantId,
                SoldStatus = u.SoldStatus,
                InactiveTime = u.InactiveTime,
                UnitHold = u.UnitHold,
                TowerBlockName = u.TowerBlock.TowerBlockName,
                UnitType = u.UnitType != null ? u.UnitType.UnitTypeName : null,
                OwnerName =u.Owner != null ? u.Owner.Name : null,
                TenantName = u.Tenant != null ? u.Tenant.Name : null,
                UnitGroupName =u.UnitGr != null ? u.UnitGr.UnitGrName : null,
                ResidenceName = u.Residence.ResidenceName,
                UnitKey=u.UnitKey
             })
             .ToArrayAsync()
             .ConfigureAwait(false);

             // Results keep the UnitId order from the query when copied.
             UnitsList unitList = new UnitsList();

             foreach (UnitModel unit in units)
             {
                 unitList.Units.Add(unit);
             }

             return unitList;
      }
      
      /// <summary>
      /// Returns one unit in the same UnitRequest message type that UpdateUnit and UpdateTenantUnit
      /// accept. Only the four listed roles may call it.
      /// </summary>
      [Authorize(Roles = "SuperAdministrator,Administrator,UnitAdmin,ManagementAdmin")]
       public override async Task<UnitRequest> GetUnitById(UnitLookupModel request, ServerCallContext context)
        { 
            // Nullable columns are replaced by empty strings, 0 or false inside the projection,
            // because protobuf scalar fields have no null and string fields do not accept null.
            // TowerBlockId is read through the TowerBlock navigation, not the foreign key column.
            // UnitTypeMediaPath is "/" + FolderPath + "/" + ServerMediaName; folder "units" and
            // file "a.jpg" give "/units/a.jpg".
            var unit= await _db.TbUnits
                .Where(u=>u.UnitId==request.UnitId)
                .Select(u=> new UnitRequest
                {
                    UnitId=u.UnitId,
                    TowerBlockId= u.TowerBlock.TowerBlockId,
                    ResidenceId= u.ResidenceId,
                    UnitType = u.UnitTypeId,
                    FloorNumber =u.FloorNumber != 0 ? u.FloorNumber : 0,
                    NumberOfBedroom = u.NumberOfBedroom != null ? u.NumberOfBedroom : "",
                    SuperBuildArea = u.SuperBuildArea != null ? (double)u.SuperBuildArea : 0.0,
                    PlotArea = u.PlotArea != null ? (double)u.PlotArea : 0.0,
                    CornerViewType = u.CornerViewType != null ? u.CornerViewType : "",
                    Identity = u.Identity != null ? u.Identity : "",
                    YearOfConstruction = u.YearOfConstruction != null ? u.YearOfConstruction : "",
                    SuperBuildAreaRate = u.SuperBuildAreaRate != null ? (double)u.SuperBuildAreaRate : 0.0,
                    UndividedShareOfPlotArea = u.UndividedShareOfPlotArea != null ? (double)u.UndividedShareOfPlotArea : 0.0,
                    UndividedShareOfPlotAreaRate = u.UndividedShareOfPlotAreaRate != null ? (double)u.UndividedShareOfPlotAreaRate : 0.0,
                    ParkingAreaRate = u.ParkingAreaRate != null ? (double)u.ParkingAreaRate : 0.0,
                    UtilityShare = u.UtilityShare != null ? (double)u.UtilityShare : 0.0,
                    UtilityShareRate =u.UtilityShareRate != null ? (double)u.UtilityShareRate : 0.0,
                    VatRate = u.VatRate != null ? (double)u.VatRate : 0.0,
                    VatFee = u.VatFee != null ? (double)u.VatFee : 0.0,
                    MaintenenceAmount = u.MaintenenceAmount !=null ? (double)u.MaintenenceAmount : 0.0,
                    AdvanceAmount = u.AdvanceAmount != null ? (double)u.AdvanceAmount : 0.0,
                    CarryForward = u.CarryForward != null ? (double)u.CarryForward : 0.0,
                    UnitGroupId = u.UnitGrId != null ? u.UnitGrId : 0,
                    ToiletNumber = u.ToiletNumber != null ? u.ToiletNumber : "",
                    OwnerId = u.OwnerId != null ? u.OwnerId : 0,
                    TenentId = u.TenantId != null ? u.TenantId : 0,
                    SoldStatus = u.SoldStatus != null ? u.SoldStatus : false,
                    UnitHold = u.UnitHold != null ? u.UnitHold : false,
                    UnitKey = u.UnitKey != null ? u.UnitKey : "",
                    UnitTypeMediaPath = u.UnitType != null && u.UnitType.TbMedia != null ? "/"+u.UnitType.TbMedia.FolderPath+"/"+u.UnitType.TbMedia.ServerMediaName : null
                })
                .FirstOrDefaultAsync()
                .ConfigureAwait(false);

          // FirstOrDefaultAsync yields null when no row has the UnitId. That null becomes a
          // NotFound RpcException naming the id, so clients see a gRPC status rather than a Fail
          // response.
          return unit ?? throw new RpcException(new Status(StatusCode.NotFound, "Data with id " + request.UnitId + " not found"));
        }
        
        /// <summary>
        /// Returns the owner's and tenant's contact details for one unit. A party that is not set
        /// gives id 0 and empty strings.
        /// </summary>
        [Authorize(Roles = "SuperAdministrator,Administrator,SecurityGuard,ManagementAdmin")]
        public override async Task<OwnerTenantIfo> GetOwnerAndTententUnitById(UnitLookupModel request, ServerCallContext context)
        { 
           // The int casts run only when the nullable id has a value, so a unit with no owner or
           // tenant gives 0 instead of throwing.
           var unit= await _db.TbUnits
                .Where(u=>u.UnitId==request.UnitId)
                .Select(u=> new OwnerTenantIfo
                {
                   OwnerId = u.OwnerId != null ? (int)u.OwnerId : 0,
                   OwnerName = u.Owner != null ? u.Owner.Name : "",
                   OwnerMobile = u.Owner != null ? u.Owner.Mobile : "",
                   OwnerEmail = u.Owner != null ? u.Owner.Email : "",
                   TenentId = u.TenantId != null ? (int)u.TenantId : 0 ,
                   TenentName = u.Tenant != null ? u.Tenant.Name : "",
                   TenentMobile = u.Tenant != null ? u.Tenant.Mobile : "",
                   TenentEmail = u.Tenant != null ? u.Tenant.Email : ""
                   
                })
                .FirstOrDefaultAsync()
                .ConfigureAwait(false);

          // A unit id that matches nothing raises NotFound, as in GetUnitById.
          return unit ?? throw new RpcException(new Status(StatusCode.NotFound, "Data with id " + request.UnitId + " not found"));
        }
        
        /// <summary>
        /// Gathers the identity-document numbers, expiry dates, not-applicable flags and file paths
        /// for the owner and tenant of one unit. Empty strings or false stand in where a party is
        /// not set.
        /// </summary>
        public override async Task<UnitDocModel> GetUnitDocById(UnitDocLookUpModel request, ServerCallContext context)
        { 
           // Each file path is built as "/" + FolderPath + "/" + ServerMediaName, and only when
           // both the party and its media row exist; otherwise the path is an empty string. Owner
           // and tenant are handled symmetrically, so a change to one side's fields usually needs
           // the mirror change on the other.
           var unit= await _db.TbUnits
                .Where(u=>u.UnitId==request.UnitId)
                .Select(u=> new UnitDocModel
                {
                   OwnerId = u.OwnerId != null ? (int)u.OwnerId : 0,
                   TenentId = u.TenantId != null ? (int)u.TenantId : 0 ,
                   UnitKey = u.UnitKey != null ? u.UnitKey : "",
                   OwnerNid = u.Owner != null ? u.Owner.Nidnumber : "",
                   OwnerPassport = u.Owner != null ? u.Owner.PassportNumber : "",
                   OwnerTin = u.Owner != null ? u.Owner.TinNumber : "",
                   TenentNid = u.Tenant != null ? u.Tenant.Nidnumber : "",
                   TenentPassport = u.Tenant != null ? u.Tenant.PassportNumber : "",
                   TenentTin = u.Tenant != null ? u.Tenant.TinNumber : "",
                   OwnerNidExp = u.Owner != null ? u.Owner.NidcopyExpDate.ToString() : "",
                   OwnerPasportExp = u.Owner != null ? u.Owner.PassportCopyExpDate.ToString() : "",
                   OwnerTinExp = u.Owner != null ? u.Owner.TincopyExpDate.ToString() : "",
                   TenentNidExp = u.Tenant != null ? u.Tenant.NidcopyExpDate.ToString() : "",
                   TenentPasportExp = u.Tenant != null ? u.Tenant.PassportCopyExpDate.ToString() : "",
                   TenentTinExp = u.Tenant != null ? u.Tenant.TincopyExpDate.ToString() : "",
                   OwnerNidExpYn = u.Owner != null && u.Owner.NidcopyExpNotApp != null ? (bool) u.Owner.NidcopyExpNotApp : false,
                   OwnerPasportExpYn = u.Owner != null ? u.Owner.PassportCopyExpNotApp : false,
                   OwnerTinExpYn = u.Owner != null ? u.Owner.TincopyExpNotApp : false,
                   TenentNidExpYn = u.Tenant != null ? u.Tenant.NidcopyExpNotApp : false,
                   TenentPasportExpYn = u.Tenant != null ? u.Tenant.PassportCopyExpNotApp : false,
                   TenentTinExpYn = u.Tenant != null ? u.Tenant.TincopyExpNotApp : false,
                   OwnerNidPath =u.Owner != null &&  u.Owner.NidMedia != null ? "/"+u.Owner.NidMedia.FolderPath+"/"+u.Owner.NidMedia.ServerMediaName : "",
                   OwnerPassportPath =u.Owner != null &&  u.Owner.PassportMedia != null ? "/"+u.Owner.PassportMedia.FolderPath+"/"+u.Owner.PassportMedia.ServerMediaName : "",
                   OwnerTinPath =u.Owner != null &&  u.Owner.TinMedia != null ? "/"+u.Owner.TinMedia.FolderPath+"/"+u.Owner.TinMedia.ServerMediaName : "",
                   TenentNidPath =u.Tenant != null && u.Tenant.NidMedia != null ? "/"+u.Tenant.NidMedia.FolderPath+"/"+u.Tenant.NidMedia.ServerMediaName : "",
                   TenentPassportPath =u.Tenant != null && u.Tenant.PassportMedia != null ? "/"+u.Tenant.PassportMedia.FolderPath+"/"+u.Tenant.PassportMedia.ServerMediaName : "",
                   TenentTinPath =u.Tenant != null && u.Tenant.TinMedia != null ? "/"+u.Tenant.TinMedia.FolderPath+"/"+u.Tenant.TinMedia.ServerMediaName : ""
                  
                })
                .FirstOrDefaultAsync()
                .ConfigureAwait(false);

          // A missing unit raises NotFound, as the other single-unit readers do.
          return unit ?? throw new RpcException(new Status(StatusCode.NotFound, "Data with id " + request.UnitId + " not found"));
        }
        
         /// <summary>
         /// Deletes one unit by id and replies with Fail, not a gRPC error, when the id does not
         /// exist.
         /// </summary>
         [Authorize(Roles = "SuperAdministrator,Administrator,UnitAdmin,ManagementAdmin")]
         public override async Task<UnitResponse> DeleteUnit(UnitLookupModel request, ServerCallContext context)
          {

            // The lookup runs synchronously with FirstOrDefault and returns a tracked entity,
            // which Remove can delete without reattaching it.
            TbUnit? deleteItem = _db.TbUnits
                .Where(u => u.UnitId == request.UnitId)
                .FirstOrDefault();
            // A missing id ends the call here, before anything is marked for deletion.
            if (deleteItem is null)
            {
                return new UnitResponse
                {
                    Result = StaticResource.Fail,
                    Message = "Data with id " + request.UnitId + " not found",
                };
            }
            // Remove only marks the tracked row Deleted. The DELETE is sent by SaveChangesAsync,
            // and a database error there is not caught, so it reaches the caller as a gRPC error
            // status.
            _db.TbUnits
                .Remove(deleteItem);
            await _db.SaveChangesAsync()
                .ConfigureAwait(false);

            // Success is returned only after the delete has been saved.
            return new UnitResponse
            {
                Result = StaticResource.Success,
                Message = "Data Deleted successfully",
            };
          }
          
          /// <summary>
          /// Deletes every unit whose TowerBlockId matches, across all residences, because the
          /// filter checks only the tower block.
          /// </summary>
          [Authorize(Roles = "SuperAdministrator,Administrator,UnitAdmin,ManagementAdmin")]
           public override async Task<UnitResponse> DeleteAllUnit(UnitListLookupModel request, ServerCallContext context)
            {

                // ToList loads and tracks every matching unit so that RemoveRange can mark them
                // all deleted.
                var deleteItem = _db.TbUnits
                    .Where(u => u.TowerBlockId == request.TowerBlockId)
                    .ToList();

                // An empty match, such as a tower block with no units, is reported as Fail naming
                // the tower block id.
                if (deleteItem?.Count==0)
                {
                    return new UnitResponse
                    {
                        Result = StaticResource.Fail,
                        Message = "Data with id " + request.TowerBlockId + " not found",
                    };
                }
                // All matched units are removed by the single SaveChangesAsync below. EF Core
                // wraps that save in one transaction, so they go together or not at all.
                _db.TbUnits
                    .RemoveRange(deleteItem);
                await _db.SaveChangesAsync()
                    .ConfigureAwait(false);

                // The reply does not include how many units were removed.
                return new UnitResponse
                {
                    Result = StaticResource.Success,
                    Message = "Data Deleted successfully",
                };
            }
    
}
