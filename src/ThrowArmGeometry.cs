/*
 * Computes target bone rotations that fit a sampled arm pose into a throwing shape, using
 * System.Numerics rather than Unity types. Both fitting methods take the upper-arm and forearm
 * directions, the three bone rotations and a body rotation. They build a frame change for the
 * upper arm and a correction for the forearm. They return false instead of a pose when inputs
 * aren't finite, the arm has no clear bending plane, or the result falls outside their limits.
 */
using System;
using System.Numerics;

namespace VikingSeafarer
{
    // Fits a sampled native arm pose onto throwing directions given in body space.
    internal static class ThrowArmGeometry
    {
        /// <summary>
        /// TryFit fails when the hand's rotation relative to the forearm would change by more than
        /// this many degrees.
        /// </summary>
        internal const float MaximumWristAdjustment = 60f;
        // Throwing directions of the upper arm and the forearm in body space.
        private static readonly Vector3 UpperDirection = Vector3.Normalize(new Vector3(0.9f,-0.08f,0.42f));
        /// <summary>
        /// With these two directions ElbowAngle gives about 84 degrees, inside the 65 to 115 range
        /// the horizontal fit demands.
        /// </summary>
        private static readonly Vector3 ForeDirection = Vector3.Normalize(new Vector3(-0.08f,0.99f,0.1f));
        // Levels the weapon shaft by turning forearm and hand together, then
        // aims the upper arm. Poses whose elbow leaves 65-115 degrees or whose
        // forearm does not point upward are rejected.
        internal static bool TryFitHorizontalGrip(Vector3 upperToElbow,Vector3 elbowToHand,Vector3 shaft,
            Quaternion upperRotation,Quaternion foreRotation,Quaternion handRotation,Quaternion body,
            out Quaternion upperTarget,out Quaternion foreTarget,out Quaternion handTarget)
        {
            upperTarget=foreTarget=handTarget=Quaternion.Identity;
            if(!Valid(upperToElbow)||!Valid(elbowToHand)||!Valid(shaft)||!Valid(upperRotation)||!Valid(foreRotation)||!Valid(handRotation)||!Valid(body))return false;
            var axis=Vector3.Normalize(shaft);var projected=new Vector3(axis.X,0,axis.Z);
            // The squared horizontal length equals 1 − y². Example: a shaft with y = 0.95 leaves
            // 0.0975 and is rejected, which means any shaft within about 20 degrees of vertical
            // fails.
            if(projected.LengthSquared()<0.12f)return false;
            projected=Vector3.Normalize(projected);
            // Shortest-arc rotation from the shaft to its level projection, built as (cross, 1 +
            // dot) and normalized. Example: vectors 30 degrees apart give a vector part of 0.5 and
            // w ≈ 1.866, which normalizes to a 30-degree turn. The dot here is never negative, so
            // the arc is always defined.
            var correction=Quaternion.Normalize(new Quaternion(Vector3.Cross(axis,projected),1+Vector3.Dot(axis,projected)));
            var source=Vector3.Normalize(upperToElbow);var sourceFore=Vector3.Normalize(elbowToHand);var sourceNormal=Vector3.Cross(source,sourceFore);
            // The upper arm aims at a fixed body-space direction, while the forearm keeps its
            // sampled direction turned by the shaft's correction.
            var desiredUpper=Vector3.Transform(UpperDirection,body);var desiredFore=Vector3.Transform(sourceFore,correction);
            var desiredNormal=Vector3.Cross(desiredUpper,desiredFore);
            // A near-zero normal means a straight or folded arm, which gives no plane to build
            // frames from.
            if(sourceNormal.LengthSquared()<0.01f||desiredNormal.LengthSquared()<0.01f)return false;
            float elbowAngle=ElbowAngle(desiredUpper,desiredFore);
            // A body-space Y of at least 0.5 means the forearm rises at least 30 degrees.
            if(elbowAngle<65f||elbowAngle>115f||Vector3.Transform(desiredFore,Quaternion.Inverse(body)).Y<0.5f)return false;
            // Maps the sampled frame (direction plus arm-plane normal) onto the desired frame,
            // then applies that on top of the sampled upper-arm rotation.
            upperTarget=Quaternion.Normalize(Frame(desiredUpper,Vector3.Normalize(desiredNormal))*Quaternion.Inverse(Frame(source,Vector3.Normalize(sourceNormal)))*upperRotation);
            foreTarget=Quaternion.Normalize(correction*foreRotation);handTarget=Quaternion.Normalize(correction*handRotation);
            return Valid(upperTarget)&&Valid(foreTarget)&&Valid(handTarget);
        }
        /// <summary>
        /// Places both segments on fixed body-space directions and leaves the hand's rotation
        /// unchanged. wristAdjustment reports, in degrees, how far that twists the hand against the
        /// new forearm.
        /// </summary>
        internal static bool TryFit(Vector3 upperToElbow,Vector3 elbowToHand,Quaternion upperRotation,Quaternion foreRotation,Quaternion handRotation,Quaternion body,
            out Quaternion upperTarget,out Quaternion foreTarget,out Quaternion handTarget,out float wristAdjustment)
        {
            upperTarget=foreTarget=handTarget=Quaternion.Identity;wristAdjustment=0f;
            if(!Valid(upperToElbow)||!Valid(elbowToHand)||!Valid(upperRotation)||!Valid(foreRotation)||!Valid(handRotation)||!Valid(body))return false;
            var sourceUpper=Vector3.Normalize(upperToElbow);var sourceFore=Vector3.Normalize(elbowToHand);
            var sourceNormal=Vector3.Cross(sourceUpper,sourceFore);if(sourceNormal.LengthSquared()<0.01f)return false;
            sourceNormal=Vector3.Normalize(sourceNormal);
            var desiredUpper=Vector3.Transform(UpperDirection,body);var desiredFore=Vector3.Transform(ForeDirection,body);
            var desiredNormal=Vector3.Normalize(Vector3.Cross(desiredUpper,desiredFore));
            var upperCorrection=Frame(desiredUpper,desiredNormal)*Quaternion.Inverse(Frame(sourceUpper,sourceNormal));
            float alignment=Vector3.Dot(sourceFore,desiredFore);
            // A forearm almost opposite its target has no unique shortest arc, since the cross
            // product vanishes, so the fit fails and reports 180.
            if(alignment<-0.9999f){wristAdjustment=180f;return false;}
            var foreCorrection=Quaternion.Normalize(new Quaternion(Vector3.Cross(sourceFore,desiredFore),1+alignment));
            upperTarget=Quaternion.Normalize(upperCorrection*upperRotation);foreTarget=Quaternion.Normalize(foreCorrection*foreRotation);handTarget=handRotation;
            // Preserve native wrist/grip roll. Changing hand transforms would
            // move the rendered weapon relative to its native equipment socket.
            var sourceWrist=Quaternion.Inverse(foreRotation)*handRotation;var targetWrist=Quaternion.Inverse(foreTarget)*handTarget;
            wristAdjustment=Angle(sourceWrist,targetWrist);
            return wristAdjustment<=MaximumWristAdjustment&&Valid(upperTarget)&&Valid(foreTarget);
        }
        /// <summary>
        /// Builds a rotation taking z to forward, y to the normal made perpendicular to forward,
        /// and x to the side that completes them. Forward must be unit length and not parallel to
        /// normal.
        /// </summary>
        private static Quaternion Frame(Vector3 forward,Vector3 normal)
        {
            var side=Vector3.Normalize(Vector3.Cross(normal,forward));var fixedNormal=Vector3.Cross(forward,side);
            return Quaternion.CreateFromRotationMatrix(new Matrix4x4(side.X,side.Y,side.Z,0,fixedNormal.X,fixedNormal.Y,fixedNormal.Z,0,forward.X,forward.Y,forward.Z,0,0,0,0,1));
        }
        /// <summary>
        /// Interior angle at the elbow: 180 for a straight arm. Example: upper (1, 0, 0) with
        /// forearm (0, 1, 0) gives 90.
        /// </summary>
        internal static float ElbowAngle(Vector3 upperToElbow,Vector3 elbowToHand)=>(float)(Math.Acos(Clamp(Vector3.Dot(-Vector3.Normalize(upperToElbow),Vector3.Normalize(elbowToHand))))*180/Math.PI);
        /// <summary>
        /// The absolute dot treats q and −q as one rotation, so results run from 0 to 180 degrees.
        /// </summary>
        internal static float Angle(Quaternion a,Quaternion b)=>(float)(2*Math.Acos(Clamp(Math.Abs(Quaternion.Dot(Quaternion.Normalize(a),Quaternion.Normalize(b)))))*180/Math.PI);
        /// <summary>
        /// Keeps rounding from pushing a dot past ±1, where Acos returns NaN.
        /// </summary>
        private static double Clamp(double value)=>Math.Max(-1,Math.Min(1,value));
        private static bool Finite(float n)=>!Single.IsNaN(n)&&!Single.IsInfinity(n);
        /// <summary>
        /// A vector must be finite and longer than 0.001.
        /// </summary>
        private static bool Valid(Vector3 v)=>Finite(v.X)&&Finite(v.Y)&&Finite(v.Z)&&v.LengthSquared()>1e-6f;
        /// <summary>
        /// A quaternion must have a length within about 0.5 percent of 1.
        /// </summary>
        private static bool Valid(Quaternion q)=>Finite(q.LengthSquared())&&q.LengthSquared()>0.99f&&q.LengthSquared()<1.01f;
    }
}
