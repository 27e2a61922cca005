using System.Collections.Generic;
using System.Linq;
using QuanoRen.Core;
using QuanoRen.Core.Data;
using QuanoRen.Core.Helpers.Utilities;
using QuanoRen.Core.ServerResponse.MemeMetaResponse;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace QuanoRen.Tests
{
    public class JigModelTests
    {
        [Fact]
        public void TransitionOverridesResolveOverTheDefaultsAndTheLastStepWraps()
        {
            var overrides = new Dictionary<string, TransitionData>();
            TransitionData.GetOrCreate(overrides, TransitionData.KeyForIndex(1)).TransitionDuration = 2f;
            TransitionData.GetOrCreate(overrides, "wrap").Trigger = "autoplay";

            var second = TransitionData.ResolveByIndex(overrides, 1);
            Assert.True(second.HasTransitionDuration);
            Assert.Equal(2f, second.TransitionDuration);
            Assert.Equal(TransitionData.Default.EasingType, second.EasingType);
            Assert.Equal("autoplay", TransitionData.ResolveByIndex(overrides, 4, 4).Trigger);
            Assert.Equal("manual", TransitionData.ResolveByIndex(overrides, 3, 4).Trigger);
            Assert.True(TransitionData.TryParseTimeValue("1,5 s", out var seconds));
            Assert.Equal("1.5s", TransitionData.FormatSeconds(seconds));
            Assert.Equal('\0', TransitionData.ValidateNumericInput("1.5", 3, '.'));
        }

        [Fact]
        public void LookupListFindsByKeyKeepsOrderAndSurvivesJson()
        {
            var list = new LookupList<string, int>();
            list["b"] = 1;
            list["a"] = 2;
            list["b"] = 3;

            Assert.Equal(2, list.Count);
            Assert.Equal(new[] { "b", "a" }, list.Select(p => p.Key));
            var copy = JsonUtility.FromJson<LookupList<string, int>>(JsonUtility.ToJson(list));
            Assert.True(copy.TryGetValue("b", out var value));
            Assert.Equal(3, value);
        }

        [Fact]
        public void TextureTypesMapToShaderPropertiesAndBack()
        {
            Assert.Equal("_BumpMap", JigTextureType.JigToShader("normal"));
            Assert.Equal("rma", JigTextureType.ShaderToJig(JigTextureType.JigToShader("rma")));
            Assert.Equal("diffuse", JigTextureType.FromMemeMetaTextureType("basecolor"));
            Assert.Null(JigTextureType.FromMemeMetaTextureType("unknown"));
        }

        [Fact]
        public void PerformanceIsRatedByItsWorstCountAndMovoBoostIsTheShareMerged()
        {
            Assert.Equal(JigPerformance.Performance.GREEN, JigPerformance.Rate(1000, 10));
            Assert.Equal(JigPerformance.Performance.RED, JigPerformance.Rate(1000, JigPerformance.SUB_OBJECTS_RED));
            var performance = new JigPerformance();
            float told = -1f;
            performance.OnMovoPerformanceBoostCalculated += boost => told = boost;
            performance.CalculateMovoPerformanceBoost(200, 150);
            Assert.Equal(25f, told);
        }

        [Fact]
        public void MemeMetaMapsLinkMeshesToTheirMaterialsAndTextures()
        {
            var file = new MemeMetaFile();
            file.Asset3DData.Materials.Add(new Asset3DData.MaterialData { MaterialID = "m1" });
            file.Asset3DData.Textures.Add(new Asset3DData.TextureResourceData { TextureID = "t1" });
            file.Asset3DData.Meshes.Add(new Asset3DData.MeshData { Name = "A", MeshID = "1", MaterialID = "m1" });
            file.Asset3DData.Meshes.Add(new Asset3DData.MeshData { Name = "B", MeshID = "2", MaterialID = "none" });

            Assert.Single(file.CreateMeshToMaterialDataMap());
            Assert.Equal("m1", file.CreateMeshToMaterialDataMap()[file.Asset3DData.Meshes[0]].MaterialID);
            Assert.Equal("B", file.CreateMeshIdToDataMap()["2"].Name);
            Assert.True(file.CreateTextureIdToDataMap().ContainsKey("t1"));
            Assert.True(MemeMetaPresetRules.IsUserDefinedLike(Asset3DData.MaterialData.MaterialPresetType.UserDefined));
        }

        [Fact]
        public void StageMaterialDataKeepsItsPropertiesThroughJson()
        {
            var material = new StageMaterialData(3, new List<MaterialProperty> { new MaterialProperty("_Metallic", ShaderPropertyType.Float, 0.25f) });
            material.SetProperty("_Metallic", ShaderPropertyType.Float, 0.5f);

            var copy = JsonUtility.FromJson<StageMaterialData>(JsonUtility.ToJson(material));
            Assert.Equal(3, copy.ID);
            Assert.True(copy.HasProperty("_Metallic", ShaderPropertyType.Float));
            Assert.Equal(Color.white, copy.GetColor());
        }

        [Fact]
        public void DuplicatedModelGetsNewGuidsForItAndItsMeshes()
        {
            var data = new JigModelData();
            var model = new JigModel("a.obj", "http://x/a.obj", "A");
            model.SubMeshes.Add(new GuidToMeshNameMap { UID = "s1", Name = "Part" });
            data.Models.Add(model);
            data.Meshes.Add(new JigMesh { UID = "s1", Name = "s1_Part" });

            var copy = data.DuplicateModel(model.UID);
            Assert.NotEqual(model.UID, copy.UID);
            Assert.Equal(model.UID, copy.OriginalUID);
            Assert.NotEqual("s1", copy.SubMeshes[0].UID);
            Assert.NotNull(data.Mesh(copy.SubMeshes[0].UID));
            Assert.Equal(2, data.Models.Count);
        }

        [Fact]
        public void CopyPermissionIsReadBackFromItsDisplayText()
        {
            Assert.Equal(JigMetaData.CopyPermissions.owner_tenant, JigMetaData.CopyPermissions.owner_tenant.ToDisplayString().ToCopyPermission());
            Assert.Equal(JigMetaData.CopyPermissions.anyone, "anyone".ToCopyPermission());
            Assert.Equal(JigMetaData.CopyPermissions.undefined, "nonsense".ToCopyPermission());
        }
    }
}
