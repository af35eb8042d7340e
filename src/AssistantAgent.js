// 打包的电脑任务流程：由桌面客户端注入工作台页面，通过消息桥在本机执行任务。
async function runAssistantTask(prompt,mode){
 const bridge=window.chrome.webview;betaEl('agent-log').textContent='';
 const answer=(id,value)=>bridge.postMessage({type:'agent-answer',id,answer:value});
 const controls=()=>agentAsk('任务进行中',[['补充说明',text=>{if(text)bridge.postMessage({type:'agent-message',text});controls()}],['切换高级授权',()=>{bridge.postMessage({type:'agent-permission',mode:'advanced'});controls()}],['暂停',()=>{bridge.postMessage({type:'agent-pause'});controls()}],['继续',()=>{bridge.postMessage({type:'agent-resume'});controls()}],['停止',()=>bridge.postMessage({type:'agent-stop'})]],true);
 return new Promise(resolve=>{
  const on=e=>{const m=e.detail;
   if(m.type==='agent-progress')agentLog(m.text);
   if(m.type==='agent-interaction'){
    if(m.kind==='authorize')agentAsk(m.text,[['允许',()=>{answer(m.id,'allow');controls()}],['拒绝',()=>answer(m.id,'deny')]]);
    if(m.kind==='confirm')agentAsk(m.text,[['允许这一步',()=>{answer(m.id,'allow');controls()}],['拒绝并停止',()=>answer(m.id,'deny')]]);
    if(m.kind==='ask')agentAsk(m.text,[['继续任务',text=>{answer(m.id,text||'已完成所需的手动操作，请重新观察屏幕继续。');controls()}],['结束任务',()=>answer(m.id,null)]],true)}
   if(m.type==='agent-permission')agentLog('授权模式：'+(m.mode==='advanced'?'高级授权':'普通授权'));
   if(m.type==='agent-notice')agentLog(m.error);
   if(m.type==='agent-result'||m.type==='agent-error'){document.removeEventListener('assistant-task',on);betaEl('agent-ask').textContent='';
    agentLog(m.type==='agent-result'?'结果：'+m.result.status+' · '+m.result.message:'任务未执行：'+m.error);resolve(m.result||null)}};
  document.addEventListener('assistant-task',on);
  bridge.postMessage({type:'agent-run',prompt,mode});});
}
